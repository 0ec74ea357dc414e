/*
 * Exposes the Java marker annotation ReportUse as a .NET attribute for classes, structs, enums,
 * interfaces and delegates. It has no elements; it is created empty or from a packed definition
 * array, and the base holds the annotation type.
 */
#pragma warning disable 1591

namespace org.checkerframework.common.util.report.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.common.util.report.qual.ReportUse"})]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed partial class ReportUseAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.util.report.qual.ReportUse
	{
		// Chaining to this() first means the base already knows the annotation type when
		// setDefinition runs.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public ReportUseAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public ReportUseAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.util.report.qual.ReportUse>.Value)
		{
		}
	}
}

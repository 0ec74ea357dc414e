/*
 * Exposes the Java marker annotation ReportReadWrite as a .NET attribute that may only be placed
 * on fields. It has no elements, so its only state is the annotation type held by the base.
 */
#pragma warning disable 1591

namespace org.checkerframework.common.util.report.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Field)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.common.util.report.qual.ReportReadWrite"})]
	public sealed partial class ReportReadWriteAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.util.report.qual.ReportReadWrite
	{
		// Hidden from editor completion; the packed definition array is applied after this() has
		// set up the base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public ReportReadWriteAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public ReportReadWriteAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.util.report.qual.ReportReadWrite>.Value)
		{
		}
	}
}

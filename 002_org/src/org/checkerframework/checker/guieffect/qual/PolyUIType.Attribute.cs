/*
 * Exposes the Java marker annotation PolyUIType as a .NET attribute for classes, structs, enums,
 * interfaces and delegates. It has no elements, so the base class holds only the annotation type
 * passed through ClassLiteral.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.guieffect.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.guieffect.qual.PolyUIType"})]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class PolyUITypeAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.guieffect.qual.PolyUIType
	{
		// Hidden from editor completion; the packed definition array is applied after this() has
		// set up the base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public PolyUITypeAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public PolyUITypeAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.guieffect.qual.PolyUIType>.Value)
		{
		}
	}
}

/*
 * Exposes the Java marker annotation SameLenUnknown as a .NET attribute restricted to generic
 * parameters. With no elements, the annotation type passed to the base is all it holds.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.index.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.index.qual.SameLenUnknown"})]
	public sealed partial class SameLenUnknownAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.SameLenUnknown
	{
		// Hidden from editor completion; the definition array is applied only after this() has
		// initialized the base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public SameLenUnknownAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public SameLenUnknownAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.SameLenUnknown>.Value)
		{
		}
	}
}

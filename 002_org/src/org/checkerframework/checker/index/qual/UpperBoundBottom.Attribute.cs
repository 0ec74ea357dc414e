/*
 * Exposes the Java marker annotation UpperBoundBottom as a .NET attribute restricted to generic
 * parameters. It stores no elements, so an instance built empty and one built from an empty
 * definition carry the same annotation type.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.index.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.index.qual.UpperBoundBottom"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed partial class UpperBoundBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.UpperBoundBottom
	{
		// setDefinition needs the base already bound to the annotation type, which this() does
		// first.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public UpperBoundBottomAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public UpperBoundBottomAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.UpperBoundBottom>.Value)
		{
		}
	}
}

/*
 * Wraps a marker annotation with no elements as a .NET attribute limited to generic parameters.
 * Both constructors bind the annotation's class literal through the base, and the array form then
 * applies the given definition.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.fenum.qual
{
	[Implements(new string[] { "org.checkerframework.checker.fenum.qual.SwingElementOrientation" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class SwingElementOrientationAttribute : AnnotationAttributeBase, SwingElementOrientation
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SwingElementOrientationAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public SwingElementOrientationAttribute()
			: base(ClassLiteral<SwingElementOrientation>.Value)
		{
		}
	}
}

/*
 * Wraps an element-free annotation as a .NET attribute usable only on generic parameters. The
 * public parameterless constructor binds the class literal, and the hidden array constructor
 * reuses it before passing its definition to the base.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.fenum.qual
{
	[Implements(new string[] { "org.checkerframework.checker.fenum.qual.SwingTextOrientation" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class SwingTextOrientationAttribute : AnnotationAttributeBase, SwingTextOrientation
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SwingTextOrientationAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public SwingTextOrientationAttribute()
			: base(ClassLiteral<SwingTextOrientation>.Value)
		{
		}
	}
}

/*
 * Wraps an annotation that has no elements as a .NET attribute for fields, methods and parameters.
 * Construction always passes through the parameterless constructor, which binds the class literal
 * to the base.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.mustcall.qual
{
	[Implements(new string[] { "org.checkerframework.checker.mustcall.qual.NotOwning" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Parameter)]
	public sealed class NotOwningAttribute : AnnotationAttributeBase, NotOwning
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NotOwningAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public NotOwningAttribute()
			: base(ClassLiteral<NotOwning>.Value)
		{
		}
	}
}

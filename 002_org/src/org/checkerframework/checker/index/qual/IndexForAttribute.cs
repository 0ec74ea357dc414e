/*
 * Wraps a generic-parameter annotation whose one element, value, is a string array. The public
 * constructor stores the array under "value" after the private constructor binds the class
 * literal, and IndexFor.value() reads it back.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.index.qual
{
	[Implements(new string[] { "org.checkerframework.checker.index.qual.IndexFor" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class IndexForAttribute : AnnotationAttributeBase, IndexFor
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public IndexForAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		private IndexForAttribute()
			: base(ClassLiteral<IndexFor>.Value)
		{
		}

		// Hidden from Java; the Java side reaches the element only through IndexFor.value().
		[HideFromJava]
		public IndexForAttribute(string[] value)
			: this()
		{
			base.setValue("value", value);
		}

		string[] IndexFor.value()
		{
			return (string[])base.getValue("value");
		}
	}
}

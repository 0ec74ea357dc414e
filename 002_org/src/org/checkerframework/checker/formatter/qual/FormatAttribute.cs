/*
 * Wraps a generic-parameter annotation with one element, value, an array of conversion categories.
 * The public constructor stores a .NET __Enum array under "value", and Format.value() reads that
 * entry as ConversionCategory[].
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.formatter.qual
{
	[Implements(new string[] { "org.checkerframework.checker.formatter.qual.Format" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class FormatAttribute : AnnotationAttributeBase, Format
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public FormatAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		// Private, so outside code must give either the category array or a definition array.
		private FormatAttribute()
			: base(ClassLiteral<Format>.Value)
		{
		}

		[HideFromJava]
		public FormatAttribute(ConversionCategory.__Enum[] value)
			: this()
		{
			base.setValue("value", value);
		}

		ConversionCategory[] Format.value()
		{
			return (ConversionCategory[])base.getValue("value");
		}
	}
}

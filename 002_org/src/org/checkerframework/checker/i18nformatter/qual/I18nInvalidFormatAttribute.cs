/*
 * Wraps a generic-parameter annotation holding a single string element named value. Every
 * constructor passes through the private parameterless one, which binds the class literal. The
 * string is then stored under "value", and I18nInvalidFormat.value() reads it back.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.i18nformatter.qual
{
	[Implements(new string[] { "org.checkerframework.checker.i18nformatter.qual.I18nInvalidFormat" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class I18nInvalidFormatAttribute : AnnotationAttributeBase, I18nInvalidFormat
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public I18nInvalidFormatAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		// Private, so no instance can be created outside this class without a value or a
		// definition.
		private I18nInvalidFormatAttribute()
			: base(ClassLiteral<I18nInvalidFormat>.Value)
		{
		}

		[HideFromJava]
		public I18nInvalidFormatAttribute(string value)
			: this()
		{
			base.setValue("value", value);
		}

		string I18nInvalidFormat.value()
		{
			return (string)base.getValue("value");
		}
	}
}

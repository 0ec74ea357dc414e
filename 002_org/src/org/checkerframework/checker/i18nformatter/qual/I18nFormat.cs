/*
 * Generic-parameter attribute for the I18nFormat qualifier, whose single element is an array of
 * conversion categories. .NET code passes the __Enum values to the constructor, and the interface
 * method returns the "value" entry cast to an I18nConversionCategory array.
 */
using System;

namespace org.checkerframework.checker.i18nformatter.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.i18nformatter.qual.I18nFormat" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class I18nFormatAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.i18nformatter.qual.I18nFormat
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public I18nFormatAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is private, so applying the attribute from .NET requires either the
		// category array or a definition array.
		private I18nFormatAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.i18nformatter.qual.I18nFormat>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public I18nFormatAttribute(global::org.checkerframework.checker.i18nformatter.qual.I18nConversionCategory.__Enum[] value) : this()
		{
			this.setValue("value", value);
		}
		
		global::org.checkerframework.checker.i18nformatter.qual.I18nConversionCategory[] global::org.checkerframework.checker.i18nformatter.qual.I18nFormat.value()
		{
			// This is an explicit implementation, so only code holding an I18nFormat reference can
			// read the categories.
			return (global::org.checkerframework.checker.i18nformatter.qual.I18nConversionCategory[])this.getValue("value");
		}
	}
}

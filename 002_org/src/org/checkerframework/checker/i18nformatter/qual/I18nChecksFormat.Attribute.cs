/*
 * Exposes the Java marker annotation I18nChecksFormat as a .NET attribute limited to methods; it
 * stores no elements of its own.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.i18nformatter.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[AttributeUsage(AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.i18nformatter.qual.I18nChecksFormat"})]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class I18nChecksFormatAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.i18nformatter.qual.I18nChecksFormat
	{
		// Runs this() before setDefinition so the base already carries the annotation type when
		// the packed definition array is applied.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public I18nChecksFormatAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		// ClassLiteral supplies the class object for the interface, which ties this attribute to
		// that annotation type.
		public I18nChecksFormatAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.i18nformatter.qual.I18nChecksFormat>.Value)
		{
		}
	}
}

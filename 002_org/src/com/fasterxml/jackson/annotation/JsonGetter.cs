/*
 * Makes the JsonGetter annotation usable as a .NET attribute on methods and interfaces. Its one
 * string element, "value", is handed to the base class under that key and read back only through
 * the explicitly implemented interface method.
 */
using System;

namespace com.fasterxml.jackson.annotation
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Interface)]
	[global::IKVM.Attributes.Implements(new string[] { "com.fasterxml.jackson.annotation.JsonGetter" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class JsonGetterAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.fasterxml.jackson.annotation.JsonGetter
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public JsonGetterAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public JsonGetterAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::com.fasterxml.jackson.annotation.JsonGetter>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public JsonGetterAttribute(string value) : this()
		{
			this.setValue("value", value);
		}
		
		string global::com.fasterxml.jackson.annotation.JsonGetter.value()
		{
			// The key must match the one used by the string constructor. A null entry casts to
			// null rather than throwing.
			return (string)this.getValue("value");
		}
	}
}

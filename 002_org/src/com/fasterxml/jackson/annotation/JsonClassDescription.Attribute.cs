/*
 * Exposes the Java annotation interface JsonClassDescription as a .NET attribute that may be
 * placed on classes, structs, enums, interfaces and delegates. Its single string element is stored
 * under the key "value" in the AnnotationAttributeBase it derives from. Code builds it either from
 * a string or from a packed definition array, and reads it back through the interface's value()
 * method.
 */
#pragma warning disable 1591

namespace com.fasterxml.jackson.annotation
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"com.fasterxml.jackson.annotation.JsonClassDescription"})]
	public sealed partial class JsonClassDescriptionAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.fasterxml.jackson.annotation.JsonClassDescription
	{
		// Hidden from editor completion; chaining to this() first binds the base to the annotation
		// type before setDefinition loads the packed definition array.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public JsonClassDescriptionAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public JsonClassDescriptionAttribute() : base(IKVM.Runtime.ClassLiteral<global::com.fasterxml.jackson.annotation.JsonClassDescription>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public JsonClassDescriptionAttribute(String value) : this()
		{
			// Stores the string under "value", the same key that value() reads back.
			this.setValue("value", value);
		}
		String global::com.fasterxml.jackson.annotation.JsonClassDescription.value()
		{
			// Explicit interface implementation, so it is reachable only through a
			// JsonClassDescription reference; the cast expects the stored entry to be a string.
			return (String)this.getValue("value");
		}
	}
}

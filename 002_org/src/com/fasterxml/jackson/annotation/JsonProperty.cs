/*
 * Exposes the JsonProperty annotation as a .NET attribute for methods, fields, parameters and
 * interfaces. Each element (value, namespace, required, index, defaultValue, access) is written
 * into the base class under its own string key, either by the string constructor or by a
 * write-only property. The matching explicit interface method reads it back under the same key.
 * The keys are the only link between writer and reader, so a renamed key on one side leaves the
 * other reading a different entry.
 */
using System;

namespace com.fasterxml.jackson.annotation
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Field | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.Interface)]
	[global::IKVM.Attributes.Implements(new string[] { "com.fasterxml.jackson.annotation.JsonProperty" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class JsonPropertyAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.fasterxml.jackson.annotation.JsonProperty
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public JsonPropertyAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public JsonPropertyAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::com.fasterxml.jackson.annotation.JsonProperty>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public JsonPropertyAttribute(string value) : this()
		{
			this.setValue("value", value);
		}
		
		string global::com.fasterxml.jackson.annotation.JsonProperty.value()
		{
			return (string)this.getValue("value");
		}
		
		string global::com.fasterxml.jackson.annotation.JsonProperty.@namespace()
		{
			return (string)this.getValue("namespace");
		}
		
		// This property has a setter only: .NET code can assign the element here, but reading it
		// goes through the interface method above.
		[global::IKVM.Attributes.HideFromJava]
		public string @namespace
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("namespace", value);
			}
		}
		
		// This is read through a typed helper rather than a cast, like index. required and index
		// are the only elements here that are not read by casting getValue.
		bool global::com.fasterxml.jackson.annotation.JsonProperty.@required()
		{
			return this.getBooleanValue("required");
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public bool @required
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("required", value);
			}
		}
		
		// This is an explicit implementation, so it can only be called through a JsonProperty
		// reference; that is how Java-side code reads the element.
		int global::com.fasterxml.jackson.annotation.JsonProperty.index()
		{
			return this.getIntValue("index");
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public int index
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("index", value);
			}
		}
		
		string global::com.fasterxml.jackson.annotation.JsonProperty.defaultValue()
		{
			return (string)this.getValue("defaultValue");
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public string defaultValue
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("defaultValue", value);
			}
		}
		
		global::com.fasterxml.jackson.annotation.JsonProperty.Access global::com.fasterxml.jackson.annotation.JsonProperty.access()
		{
			return (global::com.fasterxml.jackson.annotation.JsonProperty.Access)this.getValue("access");
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public global::com.fasterxml.jackson.annotation.JsonProperty.Access.__Enum access
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("access", value);
			}
		}
	}
}

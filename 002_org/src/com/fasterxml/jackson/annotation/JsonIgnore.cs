/*
 * Wraps the JsonIgnore annotation as a sealed .NET attribute allowed on interfaces, methods,
 * fields and constructors. It has a single bool element named "value", written by the bool
 * constructor and read back through the interface with getBooleanValue.
 */
using System;

namespace com.fasterxml.jackson.annotation
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Interface | global::System.AttributeTargets.Method | global::System.AttributeTargets.Field | global::System.AttributeTargets.Constructor)]
	[global::IKVM.Attributes.Implements(new string[] { "com.fasterxml.jackson.annotation.JsonIgnore" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class JsonIgnoreAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.fasterxml.jackson.annotation.JsonIgnore
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public JsonIgnoreAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is public and takes no arguments, so the attribute can be applied bare.
		// Wrappers whose parameterless constructor is private do not allow that.
		public JsonIgnoreAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::com.fasterxml.jackson.annotation.JsonIgnore>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public JsonIgnoreAttribute(bool value) : this()
		{
			this.setValue("value", value);
		}
		
		bool global::com.fasterxml.jackson.annotation.JsonIgnore.value()
		{
			return this.getBooleanValue("value");
		}
	}
}

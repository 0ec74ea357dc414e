/*
 * Lets .NET code put the Java annotation JsonObject on classes, structs, enums, interfaces or
 * delegates, carrying a single string. The base keeps values by key: the string constructor writes
 * "value" and the interface method reads that same key back.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace ch.systemsx.cisd.@base.annotation {
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
        [Implements(new string[] { "ch.systemsx.cisd.base.annotation.JsonObject" })]
	public sealed class JsonObjectAttribute : AnnotationAttributeBase, ch.systemsx.cisd.@base.annotation.JsonObject
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public JsonObjectAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		 // Private, so callers must use the definition or string constructor. Both run this first,
		 // so the base knows the annotation type before any value is stored.
		 private JsonObjectAttribute():base(ClassLiteral<ch.systemsx.cisd.@base.annotation.JsonObject>.Value)
		{
      
        }
		
		[HideFromJava]
		public JsonObjectAttribute(string value):this()
		{
			setValue("value", value);
		}
		
		string ch.systemsx.cisd.@base.annotation.JsonObject.value()
		{
			return (string)getValue("value");
		}
	}
}

/*
 * Attribute for the NoQualifierParameter annotation, allowed on classes, structs, enums, delegates
 * and interfaces, holding an array of types under "value". The .NET constructor takes System.Type
 * values, and the explicit interface method returns the entry as a java.lang.Class array.
 */
using System;

namespace org.checkerframework.framework.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Interface | global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Delegate)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.framework.qual.NoQualifierParameter" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class NoQualifierParameterAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.NoQualifierParameter
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public NoQualifierParameterAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is private. The type-array constructor chains here so the base is bound
		// to NoQualifierParameter before setValue is called.
		private NoQualifierParameterAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.NoQualifierParameter>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public NoQualifierParameterAttribute(global::System.Type[] value) : this()
		{
			this.setValue("value", value);
		}
		
		global::java.lang.Class[] global::org.checkerframework.framework.qual.NoQualifierParameter.value()
		{
			// A null entry casts to null.
			return (global::java.lang.Class[])this.getValue("value");
		}
	}
}

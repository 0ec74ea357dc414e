/*
 * Method-only attribute for the LengthOf annotation, carrying a string array under the "value"
 * key. The array constructor writes it, and the explicit interface method casts it back to
 * string[].
 */
using System;

namespace org.checkerframework.checker.index.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.index.qual.LengthOf" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class LengthOfAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.LengthOf
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public LengthOfAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// The string-array constructor chains to this private parameterless constructor first.
		// That way the base knows the annotation type before setValue runs.
		private LengthOfAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.LengthOf>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public LengthOfAttribute(string[] value) : this()
		{
			this.setValue("value", value);
		}
		
		string[] global::org.checkerframework.checker.index.qual.LengthOf.value()
		{
			return (string[])this.getValue("value");
		}
	}
}

/*
 * Interface-only attribute for the MonotonicQualifier annotation, with a single Type element under
 * "value". The Type constructor writes it, and the explicit interface method returns it as a
 * java.lang.Class.
 */
using System;

namespace org.checkerframework.framework.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Interface)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.framework.qual.MonotonicQualifier" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class MonotonicQualifierAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.MonotonicQualifier
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public MonotonicQualifierAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is private, so applying the attribute from C# requires a Type argument
		// or a definition array. Both public constructors chain here to bind the annotation type
		// first.
		private MonotonicQualifierAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.MonotonicQualifier>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public MonotonicQualifierAttribute(global::System.Type value) : this()
		{
			this.setValue("value", value);
		}
		
		global::java.lang.Class global::org.checkerframework.framework.qual.MonotonicQualifier.value()
		{
			return (global::java.lang.Class)this.getValue("value");
		}
	}
}

/*
 * Exposes the Java annotation CalledMethods as a .NET attribute for generic parameters, holding a
 * string array under "value". The parameterless constructor is private, so C# code applying the
 * attribute must supply the array. The definition-array constructor is a second way to build an
 * instance, and the interface's value() reads the stored array back.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.builder.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.builder.qual.CalledMethods"})]
	public sealed partial class CalledMethodsAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.builder.qual.CalledMethods
	{
		// Chains to the private constructor first so the base knows the annotation type before
		// setDefinition runs.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public CalledMethodsAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		// Private; it only sets up the base and is reached through the two public constructors.
		private CalledMethodsAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.builder.qual.CalledMethods>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public CalledMethodsAttribute(String[] value) : this()
		{
			this.setValue("value", value);
		}
		String[] global::org.checkerframework.checker.builder.qual.CalledMethods.value()
		{
			// Explicit implementation; the cast expects the "value" entry to be a string array.
			return (String[])this.getValue("value");
		}
	}
}

/*
 * Exposes the Java annotation StringVal as a .NET attribute restricted to generic parameters,
 * holding a string array under "value". The parameterless constructor is private, so applying the
 * attribute from C# requires passing the array. The interface's value() returns the stored entry.
 */
#pragma warning disable 1591

namespace org.checkerframework.common.value.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.common.value.qual.StringVal"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class StringValAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.value.qual.StringVal
	{
		// Applies the packed definition array after this() has bound the base to StringVal.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public StringValAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		private StringValAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.value.qual.StringVal>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public StringValAttribute(String[] value) : this()
		{
			// Writes under "value", the same key that value() reads back.
			this.setValue("value", value);
		}
		String[] global::org.checkerframework.common.value.qual.StringVal.value()
		{
			// Explicit implementation; the cast expects the stored entry to be a string array.
			return (String[])this.getValue("value");
		}
	}
}

/*
 * Exposes the Java annotation LTOMLengthOf as a .NET attribute on generic parameters, with a
 * string array element stored under "value". Because the parameterless constructor is private,
 * applying the attribute from C# requires passing that array. The interface's value() reads the
 * same key back.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.index.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.index.qual.LTOMLengthOf"})]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class LTOMLengthOfAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.LTOMLengthOf
	{
		// Applies the packed definition array only after this() has initialized the base with the
		// annotation type.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public LTOMLengthOfAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		private LTOMLengthOfAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.LTOMLengthOf>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public LTOMLengthOfAttribute(String[] value) : this()
		{
			// Writes under "value", the key that value() reads, so the array given here is what
			// the interface returns.
			this.setValue("value", value);
		}
		String[] global::org.checkerframework.checker.index.qual.LTOMLengthOf.value()
		{
			return (String[])this.getValue("value");
		}
	}
}

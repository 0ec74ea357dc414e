/*
 * Exposes the Java annotation Holding as a .NET attribute for constructors and methods, with a
 * string array element stored under "value". Its parameterless constructor is private, so C# code
 * applying the attribute must pass the array. The interface's value() reads that same entry back.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.@lock.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.lock.qual.Holding"})]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class HoldingAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.@lock.qual.Holding
	{
		// Applies the packed definition array after this() has bound the base to the Holding type.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public HoldingAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		private HoldingAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.@lock.qual.Holding>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public HoldingAttribute(String[] value) : this()
		{
			// Writes under "value", the key that value() reads.
			this.setValue("value", value);
		}
		String[] global::org.checkerframework.checker.@lock.qual.Holding.value()
		{
			// Explicit implementation; the cast expects the stored entry to be a string array.
			return (String[])this.getValue("value");
		}
	}
}

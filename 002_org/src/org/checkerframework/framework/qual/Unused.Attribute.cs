/*
 * Exposes the Java annotation Unused as a .NET attribute on fields, with one class-valued element
 * stored under "when". The private parameterless constructor means C# code must pass a Type when
 * applying it. The interface's when() method reads the same entry back as a java.lang.Class.
 */
#pragma warning disable 1591

namespace org.checkerframework.framework.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.framework.qual.Unused"})]
	[AttributeUsage(AttributeTargets.Field)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class UnusedAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.Unused
	{
		// Chains to the private constructor so the base is bound to Unused before setDefinition
		// runs.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public UnusedAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		private UnusedAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.Unused>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public UnusedAttribute(Type @when) : this()
		{
			// The @ prefix only lets the name serve as an identifier; the key stored in the base
			// is the plain string "when".
			this.setValue("when", @when);
		}
		java.lang.Class global::org.checkerframework.framework.qual.Unused.@when()
		{
			// Explicit implementation; the cast expects the "when" entry to be a java.lang.Class.
			return (java.lang.Class)this.getValue("when");
		}
	}
}

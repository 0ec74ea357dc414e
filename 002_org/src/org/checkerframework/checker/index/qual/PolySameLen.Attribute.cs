/*
 * Exposes the Java marker annotation PolySameLen as a .NET attribute restricted to generic
 * parameters. It carries no elements and is built either empty or from a packed definition array.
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
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.index.qual.PolySameLen"})]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class PolySameLenAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.PolySameLen
	{
		// Chaining to this() binds the base to PolySameLen before setDefinition loads the
		// definition array.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public PolySameLenAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public PolySameLenAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.PolySameLen>.Value)
		{
		}
	}
}

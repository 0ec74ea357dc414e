/*
 * Exposes the Java marker annotation UnknownRegex as a .NET attribute restricted to generic
 * parameters. It carries no elements; the annotation type passed to the base is all it holds.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.regex.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.regex.qual.UnknownRegex"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class UnknownRegexAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.regex.qual.UnknownRegex
	{
		// Hidden from editor completion; loads the packed definition array after this() has set up
		// the base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public UnknownRegexAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public UnknownRegexAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.regex.qual.UnknownRegex>.Value)
		{
		}
	}
}

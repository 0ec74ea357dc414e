/*
 * Exposes the Java marker annotation PolyNull as a .NET attribute restricted to generic
 * parameters. It has no elements and is built empty or from a packed definition array.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.nullness.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.nullness.qual.PolyNull"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class PolyNullAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.nullness.qual.PolyNull
	{
		// Hidden from editor completion; setDefinition runs only once this() has initialized the
		// base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public PolyNullAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public PolyNullAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.nullness.qual.PolyNull>.Value)
		{
		}
	}
}

/*
 * Exposes the Java marker annotation GuardedByBottom as a .NET attribute restricted to generic
 * parameters. It has no elements, so the annotation type given through ClassLiteral is its only
 * state.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.@lock.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.lock.qual.GuardedByBottom"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class GuardedByBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.@lock.qual.GuardedByBottom
	{
		// The order matters: this() sets up the base with the annotation type, then setDefinition
		// applies the definition array.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public GuardedByBottomAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public GuardedByBottomAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.@lock.qual.GuardedByBottom>.Value)
		{
		}
	}
}

/*
 * Exposes the Java marker annotation kN as a .NET attribute restricted to generic parameters. It
 * has no elements, so an instance holds only the annotation type given to the base.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.units.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.units.qual.kN"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class kNAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.units.qual.kN
	{
		// setDefinition runs after this() so the base already knows the annotation type.
		[EditorBrowsable(EditorBrowsableState.Never)]
		public kNAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public kNAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.units.qual.kN>.Value)
		{
		}
	}
}

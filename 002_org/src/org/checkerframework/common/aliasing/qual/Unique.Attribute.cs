/*
 * Exposes the Java marker annotation Unique as a .NET attribute restricted to generic parameters.
 * It has no elements, so the base holds only the annotation type.
 */
#pragma warning disable 1591

namespace org.checkerframework.common.aliasing.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.common.aliasing.qual.Unique"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed partial class UniqueAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.aliasing.qual.Unique
	{
		// Chains to this() so the base is bound to Unique before setDefinition loads the
		// definition array.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public UniqueAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public UniqueAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.aliasing.qual.Unique>.Value)
		{
		}
	}
}

/*
 * Exposes the Java marker annotation OptionalBottom as a .NET attribute restricted to generic
 * parameters. It has no elements, so its only state is the annotation type handed to
 * AnnotationAttributeBase.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.optional.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.optional.qual.OptionalBottom"})]
	public sealed partial class OptionalBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.optional.qual.OptionalBottom
	{
		// Chaining to this() binds the base to the annotation type before the definition array is
		// applied.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public OptionalBottomAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public OptionalBottomAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.optional.qual.OptionalBottom>.Value)
		{
		}
	}
}

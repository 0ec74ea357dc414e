/*
 * Element-free attribute wrapping the KeyForBottom qualifier for generic parameters. The
 * parameterless constructor fixes the annotation type through its class literal. The array
 * constructor reuses it and then hands its definition to setDefinition.
 */
using System;

namespace org.checkerframework.checker.nullness.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.nullness.qual.KeyForBottom" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class KeyForBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.nullness.qual.KeyForBottom
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public KeyForBottomAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public KeyForBottomAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.nullness.qual.KeyForBottom>.Value)
		{
		}
	}
}

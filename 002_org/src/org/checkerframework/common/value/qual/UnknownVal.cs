/*
 * Element-free attribute for the UnknownVal qualifier on generic parameters. The definition-array
 * constructor is marked EditorBrowsable Never, so IntelliSense offers only the bare constructor to
 * people applying the attribute by hand.
 */
using System;

namespace org.checkerframework.common.value.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.common.value.qual.UnknownVal" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class UnknownValAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.value.qual.UnknownVal
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public UnknownValAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public UnknownValAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.value.qual.UnknownVal>.Value)
		{
		}
	}
}

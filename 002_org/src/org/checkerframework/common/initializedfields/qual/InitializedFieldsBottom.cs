/*
 * Marker attribute for the InitializedFieldsBottom qualifier, limited to generic parameters and
 * with no elements to read. It has a public bare constructor that binds the class literal. A
 * second constructor, hidden from the editor, takes a definition array, chains to the bare one and
 * calls setDefinition.
 */
using System;

namespace org.checkerframework.common.initializedfields.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.common.initializedfields.qual.InitializedFieldsBottom" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class InitializedFieldsBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.initializedfields.qual.InitializedFieldsBottom
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public InitializedFieldsBottomAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public InitializedFieldsBottomAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.initializedfields.qual.InitializedFieldsBottom>.Value)
		{
		}
	}
}

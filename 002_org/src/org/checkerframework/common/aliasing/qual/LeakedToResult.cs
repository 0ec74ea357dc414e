/*
 * Element-free attribute for the LeakedToResult aliasing qualifier, usable only on generic
 * parameters. Construction always binds the LeakedToResult class literal first; a definition
 * array, when given, is applied afterwards through setDefinition.
 */
using System;

namespace org.checkerframework.common.aliasing.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.common.aliasing.qual.LeakedToResult" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class LeakedToResultAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.aliasing.qual.LeakedToResult
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public LeakedToResultAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public LeakedToResultAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.aliasing.qual.LeakedToResult>.Value)
		{
		}
	}
}

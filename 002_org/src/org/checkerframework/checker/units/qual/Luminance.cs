/*
 * Wraps the Luminance unit qualifier as a sealed, element-free attribute for generic parameters.
 * It declares no members beyond its two constructors, which bind the Luminance class literal and
 * optionally apply a definition array.
 */
using System;

namespace org.checkerframework.checker.units.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.units.qual.Luminance" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class LuminanceAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.units.qual.Luminance
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public LuminanceAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public LuminanceAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.units.qual.Luminance>.Value)
		{
		}
	}
}

/*
 * Marker attribute for the AwtColorSpace qualifier, with no elements. Its usage allows only
 * generic parameters, so on the .NET side it can annotate type parameters but not methods, fields
 * or types.
 */
using System;

namespace org.checkerframework.checker.fenum.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.fenum.qual.AwtColorSpace" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class AwtColorSpaceAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.fenum.qual.AwtColorSpace
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public AwtColorSpaceAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// Binds the base to the AwtColorSpace class literal. The array constructor runs this
		// first.
		public AwtColorSpaceAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.fenum.qual.AwtColorSpace>.Value)
		{
		}
	}
}

/*
 * Marker attribute for the PolyMustCall qualifier, restricted to generic parameters and holding no
 * elements. It adds no fields; both constructors only forward to the base, binding the
 * PolyMustCall class literal and, in the array form, applying the definition.
 */
using System;

namespace org.checkerframework.checker.mustcall.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.mustcall.qual.PolyMustCall" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class PolyMustCallAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.mustcall.qual.PolyMustCall
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public PolyMustCallAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public PolyMustCallAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.mustcall.qual.PolyMustCall>.Value)
		{
		}
	}
}

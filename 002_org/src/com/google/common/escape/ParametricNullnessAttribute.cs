/*
 * Marker-only attribute for the ParametricNullness annotation in the escape package, restricted to
 * methods, fields and parameters. It is internal, so only this assembly can apply it, and it has
 * no elements to set or read.
 */
using System;

namespace com.google.common.escape
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Field | global::System.AttributeTargets.Parameter)]
	[global::IKVM.Attributes.Implements(new string[] { "com.google.common.escape.ParametricNullness" })]
	internal sealed class ParametricNullnessAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.google.common.escape.ParametricNullness
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public ParametricNullnessAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public ParametricNullnessAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::com.google.common.escape.ParametricNullness>.Value)
		{
		}
	}
}

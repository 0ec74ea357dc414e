/*
 * Internal marker attribute for the ParametricNullness annotation, limited to methods, fields and
 * parameters. Both constructors end up binding the base to the annotation's class literal; only
 * the definition constructor also loads stored values.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace com.google.common.util.concurrent {
        [Implements(new string[] { "com.google.common.util.concurrent.ParametricNullness" })]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Parameter)]
	internal sealed class ParametricNullnessAttribute : AnnotationAttributeBase, com.google.common.util.concurrent.ParametricNullness
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ParametricNullnessAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public ParametricNullnessAttribute() : base(ClassLiteral<com.google.common.util.concurrent.ParametricNullness>.Value)
		{
       
        }
	}
}

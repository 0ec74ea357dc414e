/*
 * Method-only marker attribute for the OverridingMethodsMustInvokeSuper annotation. It has no
 * elements, so both constructors just bind the base to the annotation's class literal. The array
 * form then passes its definition to setDefinition.
 */
using System;

namespace javax.annotation
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] { "javax.annotation.OverridingMethodsMustInvokeSuper" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class OverridingMethodsMustInvokeSuperAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::javax.annotation.OverridingMethodsMustInvokeSuper
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public OverridingMethodsMustInvokeSuperAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		public OverridingMethodsMustInvokeSuperAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::javax.annotation.OverridingMethodsMustInvokeSuper>.Value)
		{
		}
	}
}

/*
 * Exposes the Java marker annotation SideEffectFree as a .NET attribute for constructors and
 * methods. It has no elements, so an instance holds only the annotation type given to the base.
 */
#pragma warning disable 1591

namespace org.checkerframework.dataflow.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.dataflow.qual.SideEffectFree"})]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	public sealed partial class SideEffectFreeAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.dataflow.qual.SideEffectFree
	{
		// Hidden from editor completion; setDefinition runs only after this() has initialized the
		// base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public SideEffectFreeAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public SideEffectFreeAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.dataflow.qual.SideEffectFree>.Value)
		{
		}
	}
}

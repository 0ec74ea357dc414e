/*
 * Exposes the Java marker annotation InternMethod as a .NET attribute that may only be placed on
 * methods. It has no elements; its state is the annotation type handed to the base.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.interning.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.interning.qual.InternMethod"})]
	public sealed partial class InternMethodAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.interning.qual.InternMethod
	{
		// Hidden from editor completion; loads the packed definition array after this() has bound
		// the base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public InternMethodAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public InternMethodAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.interning.qual.InternMethod>.Value)
		{
		}
	}
}

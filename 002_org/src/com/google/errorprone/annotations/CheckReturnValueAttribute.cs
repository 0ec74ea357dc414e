/*
 * Marker attribute for the CheckReturnValue annotation. Unlike the type-only markers, its usage
 * also admits methods and constructors. It carries no values. Construction binds the base to the
 * annotation's class literal, and the definition form then loads the given array.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace com.google.errorprone.annotations {
        [Modifiers(Modifiers.Final)]
        [Implements(new string[] { "com.google.errorprone.annotations.CheckReturnValue" })]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class CheckReturnValueAttribute : AnnotationAttributeBase, com.google.errorprone.annotations.CheckReturnValue
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public CheckReturnValueAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public CheckReturnValueAttribute() : base(ClassLiteral<com.google.errorprone.annotations.CheckReturnValue>.Value)
		{
       
        }
	}
}

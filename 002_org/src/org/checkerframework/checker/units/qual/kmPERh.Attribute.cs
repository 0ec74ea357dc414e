/*
 * Exposes the Java marker annotation kmPERh as a .NET attribute restricted to generic parameters.
 * It has no elements and is created empty or from a packed definition array.
 */
#pragma warning disable 1591

namespace org.checkerframework.checker.units.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.checker.units.qual.kmPERh"})]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed partial class kmPERhAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.units.qual.kmPERh
	{
		// Hidden from editor completion; the definition array is applied once this() has bound the
		// base.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public kmPERhAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public kmPERhAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.units.qual.kmPERh>.Value)
		{
		}
	}
}

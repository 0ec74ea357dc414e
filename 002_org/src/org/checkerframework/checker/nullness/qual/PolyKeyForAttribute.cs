/*
 * Wraps an element-free annotation as a .NET attribute restricted to generic parameters. The array
 * constructor chains to the parameterless one, then hands its definition to the base.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.nullness.qual
{
	[Implements(new string[] { "org.checkerframework.checker.nullness.qual.PolyKeyFor" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class PolyKeyForAttribute : AnnotationAttributeBase, PolyKeyFor
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public PolyKeyForAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public PolyKeyForAttribute()
			: base(ClassLiteral<PolyKeyFor>.Value)
		{
		}
	}
}

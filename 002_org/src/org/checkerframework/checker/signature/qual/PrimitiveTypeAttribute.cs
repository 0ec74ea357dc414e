/*
 * Wraps an annotation without elements as a generic-parameter attribute. Both constructors bind
 * its class literal through the base, and the array form then passes along the supplied
 * definition.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.signature.qual
{
	[Implements(new string[] { "org.checkerframework.checker.signature.qual.PrimitiveType" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class PrimitiveTypeAttribute : AnnotationAttributeBase, PrimitiveType
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public PrimitiveTypeAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public PrimitiveTypeAttribute()
			: base(ClassLiteral<PrimitiveType>.Value)
		{
		}
	}
}

/*
 * Wraps a marker annotation that has no elements as a .NET attribute for fields. The
 * definition-array constructor runs the parameterless one to bind the class literal, then hands
 * the array to the base.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.apache.commons.lang3.builder
{
	[Implements(new string[] { "org.apache.commons.lang3.builder.ToStringSummary" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class ToStringSummaryAttribute : AnnotationAttributeBase, ToStringSummary
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ToStringSummaryAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public ToStringSummaryAttribute()
			: base(ClassLiteral<ToStringSummary>.Value)
		{
		}
	}
}

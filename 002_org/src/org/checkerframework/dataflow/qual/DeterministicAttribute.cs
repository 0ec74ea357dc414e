/*
 * Wraps a marker annotation with no elements as a .NET attribute for methods and constructors. The
 * array constructor chains to the public parameterless one, which binds the class literal.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.dataflow.qual
{
	[Implements(new string[] { "org.checkerframework.dataflow.qual.Deterministic" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class DeterministicAttribute : AnnotationAttributeBase, Deterministic
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DeterministicAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public DeterministicAttribute()
			: base(ClassLiteral<Deterministic>.Value)
		{
		}
	}
}

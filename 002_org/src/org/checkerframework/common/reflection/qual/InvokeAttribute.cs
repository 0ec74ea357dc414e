/*
 * Wraps a marker annotation that has no elements as a .NET attribute for methods. The definition
 * constructor reuses the parameterless one before applying the array.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.common.reflection.qual
{
	[Implements(new string[] { "org.checkerframework.common.reflection.qual.Invoke" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class InvokeAttribute : AnnotationAttributeBase, Invoke
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public InvokeAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public InvokeAttribute()
			: base(ClassLiteral<Invoke>.Value)
		{
		}
	}
}

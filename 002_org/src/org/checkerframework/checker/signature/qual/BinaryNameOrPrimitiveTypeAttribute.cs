/*
 * Wraps a marker annotation with no elements as a .NET attribute allowed only on generic
 * parameters. The parameterless constructor binds the annotation's class literal, and the hidden
 * array constructor adds the definition after it.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.signature.qual
{
	[Implements(new string[] { "org.checkerframework.checker.signature.qual.BinaryNameOrPrimitiveType" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class BinaryNameOrPrimitiveTypeAttribute : AnnotationAttributeBase, BinaryNameOrPrimitiveType
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public BinaryNameOrPrimitiveTypeAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public BinaryNameOrPrimitiveTypeAttribute()
			: base(ClassLiteral<BinaryNameOrPrimitiveType>.Value)
		{
		}
	}
}

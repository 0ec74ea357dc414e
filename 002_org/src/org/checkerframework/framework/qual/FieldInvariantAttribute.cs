/*
 * Wraps a class-level annotation with two array elements, qualifier and field. The public
 * constructor takes qualifiers as .NET System.Type values and stores both arrays under their keys.
 * FieldInvariant.qualifier() reads the qualifier entry as java.lang.Class[], and
 * FieldInvariant.field() reads the field entry as a string array.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.framework.qual
{
	[Implements(new string[] { "org.checkerframework.framework.qual.FieldInvariant" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed class FieldInvariantAttribute : AnnotationAttributeBase, FieldInvariant
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public FieldInvariantAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		private FieldInvariantAttribute()
			: base(ClassLiteral<FieldInvariant>.Value)
		{
		}

		[HideFromJava]
		public FieldInvariantAttribute(global::System.Type[] qualifier, string[] @field)
			: this()
		{
			base.setValue("qualifier", qualifier);
			// @field escapes the C# keyword; the key stored and read back is the plain "field".
			base.setValue("field", @field);
		}

		java.lang.Class[] FieldInvariant.qualifier()
		{
			return (java.lang.Class[])base.getValue("qualifier");
		}

		string[] FieldInvariant.@field()
		{
			return (string[])base.getValue("field");
		}
	}
}

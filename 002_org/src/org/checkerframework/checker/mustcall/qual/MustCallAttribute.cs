/*
 * Wraps a generic-parameter annotation whose single element, value, is a string array read back by
 * MustCall.value(). Both public constructors first run the parameterless one to bind the class
 * literal.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.mustcall.qual
{
	[Implements(new string[] { "org.checkerframework.checker.mustcall.qual.MustCall" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class MustCallAttribute : AnnotationAttributeBase, MustCall
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public MustCallAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		// Public here, so the attribute can also be applied without storing anything under
		// "value".
		public MustCallAttribute()
			: base(ClassLiteral<MustCall>.Value)
		{
		}

		[HideFromJava]
		public MustCallAttribute(string[] value)
			: this()
		{
			base.setValue("value", value);
		}

		string[] MustCall.value()
		{
			return (string[])base.getValue("value");
		}
	}
}

/*
 * Wraps a method and constructor annotation with four elements: expression, result, targetValue
 * and offset. The public constructor stores the first three under their own keys, while offset is
 * set only through its property. The interface methods and the property all read the same keyed
 * store. result is fetched with getBooleanValue instead of a cast, so it comes back as a bool.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.index.qual
{
	[Implements(new string[] { "org.checkerframework.checker.index.qual.EnsuresLTLengthOfIf" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class EnsuresLTLengthOfIfAttribute : AnnotationAttributeBase, EnsuresLTLengthOfIf
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public EnsuresLTLengthOfIfAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		private EnsuresLTLengthOfIfAttribute()
			: base(ClassLiteral<EnsuresLTLengthOfIf>.Value)
		{
		}

		[HideFromJava]
		public EnsuresLTLengthOfIfAttribute(string[] expression, bool result, string[] targetValue)
			: this()
		{
			// Each key string must match the one its interface method reads below.
			base.setValue("expression", expression);
			base.setValue("result", result);
			base.setValue("targetValue", targetValue);
		}

		string[] EnsuresLTLengthOfIf.expression()
		{
			return (string[])base.getValue("expression");
		}

		bool EnsuresLTLengthOfIf.result()
		{
			return base.getBooleanValue("result");
		}

		string[] EnsuresLTLengthOfIf.targetValue()
		{
			return (string[])base.getValue("targetValue");
		}

		string[] EnsuresLTLengthOfIf.offset()
		{
			return (string[])base.getValue("offset");
		}

		// The only element not taken by the public constructor; in attribute syntax it is given as
		// a named argument, for example offset = new[] { "1" }, after the three positional ones.
		[HideFromJava]
		public string[] offset
		{
			[HideFromJava]
			get
			{
				return (string[])base.getValue("offset");
			}
			[HideFromJava]
			set
			{
				base.setValue("offset", value);
			}
		}
	}
}

/*
 * Wraps two generic-parameter annotations as .NET attributes built on one pattern.
 * MethodValAttribute carries three arrays, className, methodName and params, and ClassValAttribute
 * carries one string array named value. In both classes the public constructor stores each
 * argument under its own key, and the matching interface method reads that key back. Every public
 * constructor first runs the private parameterless one, so the base is bound to the class literal
 * before any value is set.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.common.reflection.qual
{
	[Implements(new string[] { "org.checkerframework.common.reflection.qual.MethodVal" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class MethodValAttribute : AnnotationAttributeBase, MethodVal
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public MethodValAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		private MethodValAttribute()
			: base(ClassLiteral<MethodVal>.Value)
		{
		}

		[HideFromJava]
		public MethodValAttribute(string[] className, string[] methodName, int[] @params)
			: this()
		{
			base.setValue("className", className);
			base.setValue("methodName", methodName);
			// The stored key is "params" without the @, which only escapes the C# keyword in the
			// parameter name.
			base.setValue("params", @params);
		}

		string[] MethodVal.className()
		{
			return (string[])base.getValue("className");
		}

		string[] MethodVal.methodName()
		{
			return (string[])base.getValue("methodName");
		}

		int[] MethodVal.@params()
		{
			return (int[])base.getValue("params");
		}
	}
	/// <summary>
	/// Built the same way as MethodValAttribute, with a single string-array element stored under
	/// "value".
	/// </summary>
	[Implements(new string[] { "org.checkerframework.common.reflection.qual.ClassVal" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class ClassValAttribute : AnnotationAttributeBase, ClassVal
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ClassValAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		private ClassValAttribute()
			: base(ClassLiteral<ClassVal>.Value)
		{
		}

		[HideFromJava]
		public ClassValAttribute(string[] value)
			: this()
		{
			base.setValue("value", value);
		}

		string[] ClassVal.value()
		{
			return (string[])base.getValue("value");
		}
	}
}

/*
 * Exposes the Java annotation NoDefaultQualifierForUse as a .NET attribute for types, whose one
 * element is an array of classes stored under "value". The parameterless constructor is public
 * here, so the attribute may be applied with or without that array. The typed constructor takes
 * .NET Type values, while the interface accessor casts the stored entry to java.lang.Class[].
 */
#pragma warning disable 1591

namespace org.checkerframework.framework.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.framework.qual.NoDefaultQualifierForUse"})]
	public sealed partial class NoDefaultQualifierForUseAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.NoDefaultQualifierForUse
	{
		// The definition array is applied after this() has bound the base to the annotation type.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public NoDefaultQualifierForUseAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public NoDefaultQualifierForUseAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.NoDefaultQualifierForUse>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public NoDefaultQualifierForUseAttribute(Type[] value) : this()
		{
			// Writes the Type array under "value", the key the interface method reads.
			this.setValue("value", value);
		}
		java.lang.Class[] global::org.checkerframework.framework.qual.NoDefaultQualifierForUse.value()
		{
			// Explicit implementation; the cast expects the "value" entry to be a java.lang.Class
			// array.
			return (java.lang.Class[])this.getValue("value");
		}
	}
}

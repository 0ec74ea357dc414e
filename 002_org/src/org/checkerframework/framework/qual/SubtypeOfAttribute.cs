/*
 * Lets .NET code put the SubtypeOf annotation, which carries an array of types, on interfaces. The
 * private constructor stops creation without a definition or type array. The Type[] constructor
 * stores the array under "value", and the interface method reads that key back as
 * java.lang.Class[].
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace org.checkerframework.framework.qual {
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Interface)]
        [Implements(new string[] { "org.checkerframework.framework.qual.SubtypeOf" })]
	public sealed class SubtypeOfAttribute : AnnotationAttributeBase, org.checkerframework.framework.qual.SubtypeOf
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SubtypeOfAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		private SubtypeOfAttribute():base(ClassLiteral<org.checkerframework.framework.qual.SubtypeOf>.Value)
		{
       
        }
		
		[HideFromJava]
		public SubtypeOfAttribute(Type[] value):this()
		{
			setValue("value", value);
		}
		
		java.lang.Class[] org.checkerframework.framework.qual.SubtypeOf.value()
		{
			return (java.lang.Class[])getValue("value");
		}
	}
}

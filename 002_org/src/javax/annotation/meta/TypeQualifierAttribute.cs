/*
 * Lets .NET code mark interfaces with the TypeQualifier annotation and optionally set
 * applicableTo. The .NET setter takes a Type and stores it under "applicableTo". Java callers read
 * that entry through the interface method, which casts it to java.lang.Class, so the two keys must
 * match.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace javax.annotation.meta {
        [AttributeUsage(AttributeTargets.Interface)]
        [Modifiers(Modifiers.Final)]
        [Implements(new string[] { "javax.annotation.meta.TypeQualifier" })]
	public sealed class TypeQualifierAttribute : AnnotationAttributeBase, TypeQualifier
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public TypeQualifierAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public TypeQualifierAttribute() : base(ClassLiteral<TypeQualifier>.Value)
		{
      
        }
		
		java.lang.Class TypeQualifier.applicableTo()
		{
			return (java.lang.Class)getValue("applicableTo");
		}
		
		[HideFromJava]
		public Type applicableTo
		{
            [HideFromJava]
			set
			{
				setValue("applicableTo", value);
			}
		}
	}
}

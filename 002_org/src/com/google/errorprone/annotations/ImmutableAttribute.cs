/*
 * Lets .NET code apply the Immutable annotation to types and optionally name containerOf entries.
 * From .NET the property can only be written: its setter stores the array under "containerOf".
 * Java sees the annotation only through the interface method, which casts that stored entry back
 * to a string array.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace com.google.errorprone.annotations {
        [Modifiers(Modifiers.Final)]
        [Implements(new string[] { "com.google.errorprone.annotations.Immutable" })]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed class ImmutableAttribute : AnnotationAttributeBase, com.google.errorprone.annotations.Immutable
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ImmutableAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public ImmutableAttribute() : base(ClassLiteral<com.google.errorprone.annotations.Immutable>.Value)
		{
            

        }
		
		// Reads the array kept under "containerOf"; the setter below must use the same key.
		string[] com.google.errorprone.annotations.Immutable.containerOf()
		{
			return (string[])getValue("containerOf");
		}
		
		[HideFromJava]
		public string[] containerOf
		{
            [HideFromJava]
			set
			{
				setValue("containerOf", value);
			}
		}
	}
}

/*
 * Lets .NET code put the TargetLocations annotation, carrying a list of locations, on interfaces.
 * The public constructors take either a definition array or .NET-side TypeUseLocation.__Enum
 * values. Both reach the private constructor first, so the base is bound to the annotation type.
 * The enum array is stored under "value", and the interface method returns that entry cast to
 * TypeUseLocation[].
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace org.checkerframework.framework.qual {
        [Implements(new string[] { "org.checkerframework.framework.qual.TargetLocations" })]
        [Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class TargetLocationsAttribute : AnnotationAttributeBase, org.checkerframework.framework.qual.TargetLocations
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public TargetLocationsAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		private TargetLocationsAttribute():base(ClassLiteral<org.checkerframework.framework.qual.TargetLocations>.Value)
		{
        }
		
		[HideFromJava]
		public TargetLocationsAttribute(org.checkerframework.framework.qual.TypeUseLocation.__Enum[] value):this()
		{
			setValue("value", value);
		}
		
		org.checkerframework.framework.qual.TypeUseLocation[] org.checkerframework.framework.qual.TargetLocations.value()
		{
			return (org.checkerframework.framework.qual.TypeUseLocation[])getValue("value");
		}
	}
}

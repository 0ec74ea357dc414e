/*
 * Marker attribute for the Java annotation ElementTypesAreNonnullByDefault in the cache package;
 * it carries no values. The parameterless constructor binds the base to the annotation's class
 * literal. The definition constructor runs it before loading the given array, and being internal
 * keeps both within this assembly.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace com.google.common.cache {
        [Implements(new string[] { "com.google.common.cache.ElementTypesAreNonnullByDefault" })]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	internal sealed class ElementTypesAreNonnullByDefaultAttribute : AnnotationAttributeBase, com.google.common.cache.ElementTypesAreNonnullByDefault
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ElementTypesAreNonnullByDefaultAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public ElementTypesAreNonnullByDefaultAttribute() : base(ClassLiteral<com.google.common.cache.ElementTypesAreNonnullByDefault>.Value)
		{
		}
	}
}

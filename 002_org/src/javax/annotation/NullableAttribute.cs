/*
 * Marker attribute for the Nullable annotation. It stores nothing itself: construction binds the
 * base to the annotation's class literal, and the array constructor then loads the definition.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace javax.annotation {
	[Modifiers(Modifiers.Final)]
        [Implements(new string[] { "javax.annotation.Nullable" })]
        public sealed class NullableAttribute : AnnotationAttributeBase, javax.annotation.Nullable
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NullableAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public NullableAttribute() : base(ClassLiteral<javax.annotation.Nullable>.Value)
		{
      
        }
	}
}

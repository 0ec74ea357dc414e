/*
 * Marker attribute for the ParametersAreNonnullByDefault annotation. It carries no values. Both
 * constructors pass through the parameterless one, so the base is bound to the annotation's class
 * literal before any definition array is applied.
 */
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace javax.annotation {
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "javax.annotation.ParametersAreNonnullByDefault" })]
        public sealed class ParametersAreNonnullByDefaultAttribute : AnnotationAttributeBase, javax.annotation.ParametersAreNonnullByDefault
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ParametersAreNonnullByDefaultAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public ParametersAreNonnullByDefaultAttribute() : base(ClassLiteral<javax.annotation.ParametersAreNonnullByDefault>.Value)
		{
       
        }
	}
}

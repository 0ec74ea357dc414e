/*
 * Marker attribute standing for the CheckForNull annotation. It keeps no values of its own; the
 * base, given the annotation's class literal, holds any definition loaded by the array
 * constructor.
 */
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace javax.annotation
{
	[Implements(new string[] { "javax.annotation.CheckForNull" })]
	[Modifiers(Modifiers.Final)]
	public sealed class CheckForNullAttribute : AnnotationAttributeBase, javax.annotation.CheckForNull
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public CheckForNullAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public CheckForNullAttribute() : base(ClassLiteral<javax.annotation.CheckForNull>.Value)
		{
		}
	}
}

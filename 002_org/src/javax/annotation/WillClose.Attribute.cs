/*
 * Exposes the Java marker annotation WillClose as a .NET attribute with no elements, so its only
 * state is the annotation type handed to AnnotationAttributeBase.
 */
#pragma warning disable 1591

namespace javax.annotation
{
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"javax.annotation.WillClose"})]
	public sealed partial class WillCloseAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::javax.annotation.WillClose
	{
		// Hidden from editor completion; setDefinition runs after this() has bound the base to
		// WillClose.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public WillCloseAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public WillCloseAttribute() : base(IKVM.Runtime.ClassLiteral<global::javax.annotation.WillClose>.Value)
		{
		}
	}
}

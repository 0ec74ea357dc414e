/*
 * Marker attribute for the FenumBottom annotation, with no values of its own. The parameterless
 * constructor binds the base to the annotation's class literal, and the array constructor loads a
 * definition after that.
 */
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace org.checkerframework.checker.fenum.qual {
	[Modifiers(Modifiers.Final)]
        [Implements(new string[] { "org.checkerframework.checker.fenum.qual.FenumBottom" })]
	public sealed class FenumBottomAttribute : AnnotationAttributeBase, org.checkerframework.checker.fenum.qual.FenumBottom
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public FenumBottomAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public FenumBottomAttribute() : base(ClassLiteral<org.checkerframework.checker.fenum.qual.FenumBottom>.Value)
		{
        }
    }
}

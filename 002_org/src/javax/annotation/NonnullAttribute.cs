/*
 * Lets .NET code apply the Nonnull annotation with an optional when setting. The setter stores the
 * .NET-side enum under "when", and the interface method casts that same entry to the When type
 * that Java callers expect.
 */
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace javax.annotation {
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "javax.annotation.Nonnull" })]
	public sealed class NonnullAttribute : AnnotationAttributeBase, javax.annotation.Nonnull
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NonnullAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public NonnullAttribute() : base(ClassLiteral<javax.annotation.Nonnull>.Value)
		{
       
        }
		
		javax.annotation.meta.When javax.annotation.Nonnull.when()
		{
			return (javax.annotation.meta.When)getValue("when");
		}
		
		// Write-only from .NET; reading goes through the interface method above, which shares the
		// "when" key.
		[HideFromJava]
		public javax.annotation.meta.When.__Enum when
		{
            [HideFromJava]
			set
			{
				setValue("when", value);
			}
		}
	}
}

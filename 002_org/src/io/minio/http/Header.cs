/*
 * Field-only attribute for the Header annotation with two string elements. "value" is supplied
 * through the string constructor and "setter" is assigned through a write-only property. Both are
 * read back by explicit interface methods under the same keys.
 */
using System;

namespace io.minio.http
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Field)]
	[global::IKVM.Attributes.Implements(new string[] { "io.minio.http.Header" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class HeaderAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::io.minio.http.Header
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public HeaderAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is private, so .NET code must supply a value when applying the
		// attribute. Only the definition-array and string constructors are public.
		private HeaderAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::io.minio.http.Header>.Value)
		{
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public HeaderAttribute(string value) : this()
		{
			this.setValue("value", value);
		}
		
		string global::io.minio.http.Header.value()
		{
			return (string)this.getValue("value");
		}
		
		string global::io.minio.http.Header.setter()
		{
			return (string)this.getValue("setter");
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public string setter
		{
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				this.setValue("setter", value);
			}
		}
	}
}

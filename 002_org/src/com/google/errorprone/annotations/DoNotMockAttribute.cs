using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace com.google.errorprone.annotations {
        /// <summary>
        /// Lets .NET code mark types with the DoNotMock annotation, with or without a string. The
        /// string constructor stores it under "value" after the base has been bound to the
        /// annotation type, and the interface method reads that key back.
        /// </summary>
        [Modifiers(Modifiers.Final)]
        [Implements(new string[] { "com.google.errorprone.annotations.DoNotMock" })]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed class DoNotMockAttribute : AnnotationAttributeBase, com.google.errorprone.annotations.DoNotMock
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DoNotMockAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		public DoNotMockAttribute() : base(ClassLiteral<com.google.errorprone.annotations.DoNotMock>.Value)
		{
       
        }
		
		// Hidden from Java, so Java callers only ever see the annotation through the interface
		// method below.
		[HideFromJava]
		public DoNotMockAttribute(string value):this()
		{
			setValue("value", value);
		}
		
		string com.google.errorprone.annotations.DoNotMock.value()
		{
			return (string)getValue("value");
		}
	}
}

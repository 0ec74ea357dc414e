// Stand-in for IKVM.Runtime's IKVM.Runtime.ClassLiteral<T>, ikvm.runtime.Util and ikvm.internal.AnnotationAttributeBase:
// the base of every IKVM-generated annotation attribute, which keeps the annotation's element values.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using IKVM.Attributes;

namespace IKVM.Runtime
{
    public static class ClassLiteral<T>
    {
        public static global::java.lang.Class Value { get; } = global::ikvm.runtime.Util.getClassFromType(typeof(T));
    }
}

namespace ikvm.runtime
{
    internal static class Util
    {
        private static readonly ConcurrentDictionary<Type, global::java.lang.Class> Classes = new();

        internal static global::java.lang.Class getClassFromType(Type type) =>
            type == null ? null : Classes.GetOrAdd(type, t => new global::java.lang.Class(t));
    }
}

namespace ikvm.@internal
{
    public abstract class AnnotationAttributeBase : Attribute, global::java.lang.annotation.Annotation
    {
        private const byte TagAnnotation = (byte)'@', TagArray = (byte)'[', TagEnum = (byte)'e', TagClass = (byte)'c';

        private readonly global::java.lang.Class _annotationType;
        private readonly Dictionary<string, object> _values = new();

        protected AnnotationAttributeBase(global::java.lang.Class annotationType)
        {
            _annotationType = annotationType;
        }

        /// <summary>Takes the values of an annotation definition: { (byte)'@', "Lpkg/Name;", name1, value1, name2, value2, ... }.</summary>
        public void setDefinition(object[] definition)
        {
            for (int i = 2; i + 1 < definition.Length; i += 2)
            {
                string name = (string)definition[i];
                _values[name] = Decode(definition[i + 1], ElementType(name));
            }
        }

        /// <summary>Sets one element from its .NET form: Type becomes java.lang.Class, X.__Enum becomes the Java enum constant X.</summary>
        public void setValue(string name, object value)
        {
            _values[name] = FromDotNet(value);
        }

        /// <summary>The element's value; an element never set gives the [AnnotationDefault] of the annotation interface, if any.</summary>
        public object getValue(string name)
        {
            if (_values.TryGetValue(name, out object value))
                return value;
            MethodInfo element = _annotationType.Type.GetMethod(name);
            AnnotationDefaultAttribute annotationDefault = element?.GetCustomAttribute<AnnotationDefaultAttribute>();
            return annotationDefault == null ? null : Decode(annotationDefault.Value, element.ReturnType);
        }

        public bool getBooleanValue(string name) => getValue(name) is bool value && value;

        public int getIntValue(string name) => getValue(name) is int value ? value : 0;

        /// <summary>Java's form of an annotation: @pkg.Name(element=value, ...).</summary>
        public override string ToString()
        {
            var text = new StringBuilder("@").Append(_annotationType.getName()).Append('(');
            text.AppendJoin(", ", _values.Select(pair => pair.Key + "=" + Format(pair.Value)));
            return text.Append(')').ToString();
        }

        private static string Format(object value) =>
            value is Array array ? "[" + string.Join(", ", array.Cast<object>().Select(Format)) + "]" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private Type ElementType(string name) => _annotationType.Type.GetMethod(name)?.ReturnType;

        private static object FromDotNet(object value)
        {
            switch (value)
            {
                case Type type:
                    return global::ikvm.runtime.Util.getClassFromType(type);
                case System.Enum constant when JavaEnumOf(constant.GetType()) is Type javaEnum:
                    return JavaEnumConstants(javaEnum).GetValue(Convert.ToInt32(constant));
                case Array array when array.GetType().GetElementType() is Type element && (element == typeof(Type) || JavaEnumOf(element) != null):
                    Array converted = Array.CreateInstance(element == typeof(Type) ? typeof(global::java.lang.Class) : JavaEnumOf(element), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        converted.SetValue(FromDotNet(array.GetValue(i)), i);
                    return converted;
                default:
                    return value;
            }
        }

        private static object Decode(object value, Type target)
        {
            if (value is not object[] encoded || encoded.Length == 0 || encoded[0] is not byte tag)
                return value;
            switch (tag)
            {
                case TagArray:
                    Type element = target?.GetElementType() ?? typeof(object);
                    Array array = Array.CreateInstance(element, encoded.Length - 1);
                    for (int i = 1; i < encoded.Length; i++)
                        array.SetValue(Decode(encoded[i], element), i - 1);
                    return array;
                case TagEnum:
                    Type javaEnum = target != null && target.IsSubclassOf(typeof(global::java.lang.Enum)) ? target : ResolveType((string)encoded[1]);
                    string constantName = (string)encoded[2];
                    return JavaEnumConstants(javaEnum).Cast<global::java.lang.Enum>().First(constant => constant.name() == constantName);
                case TagClass:
                    return global::ikvm.runtime.Util.getClassFromType(ResolveType((string)encoded[1]));
                case TagAnnotation:
                    Type annotation = target != null && target.IsInterface ? target : ResolveType((string)encoded[1]);
                    Type attribute = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(assembly => assembly.GetType(annotation.FullName + "Attribute"))
                        .First(type => type != null && annotation.IsAssignableFrom(type));
                    return Activator.CreateInstance(attribute, new object[] { encoded });
                default:
                    throw new ArgumentException($"Unknown annotation value tag {tag}.");
            }
        }

        // "Lpkg/Outer+Inner, assembly, Version=...;" or "Lpkg/Name;" -> the loaded .NET type.
        private static Type ResolveType(string descriptor)
        {
            string[] parts = descriptor.Substring(1, descriptor.Length - 2).Split(',');
            string typeName = parts[0].Trim().Replace('/', '.');
            string assemblyName = parts.Length > 1 ? parts[1].Trim() : null;
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assemblyName == null || assembly.GetName().Name == assemblyName)
                .Select(assembly => assembly.GetType(typeName))
                .FirstOrDefault(found => found != null);
            return type ?? throw new TypeLoadException($"Type {typeName} named in an annotation is not loaded.");
        }

        // X.__Enum -> X, when X is a converted Java enum.
        private static Type JavaEnumOf(Type type) =>
            type.IsEnum && type.Name == "__Enum" && type.DeclaringType?.IsSubclassOf(typeof(global::java.lang.Enum)) == true ? type.DeclaringType : null;

        private static Array JavaEnumConstants(Type javaEnum) => (Array)javaEnum.GetMethod("values").Invoke(null, null);
    }
}

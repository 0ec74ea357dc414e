/*
 * Reflection helper that lazily yields name/value pairs for an object's public instance fields,
 * then for its readable, non-indexed properties.
 */
using System.Reflection;

namespace OpenSlideSharp.BruTile
{
    public static class ObjectEx
    {
        /// <summary>
        /// 读取对象所有公开实例字段和属性的名称与值
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> GetFieldsProperties(this object obj)
        {
            var type = obj.GetType();
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return new KeyValuePair<string, object>(field.Name, field.GetValue(obj));
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                    yield return new KeyValuePair<string, object>(property.Name, property.GetValue(obj));
        }
    }
}

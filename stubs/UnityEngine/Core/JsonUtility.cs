// Stand-in for Unity's JsonUtility.FromJson: fills public and [SerializeField] fields (numbers, bools, strings, enums, nested serializable types such as Color, arrays and lists); absent keys keep their defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            object target = Activator.CreateInstance(type, true);
            Fill(target, document.RootElement);
            return target;
        }

        private static void Fill(object target, JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object) return;
            for (Type type = target.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!element.TryGetProperty(field.Name, out JsonElement value)) continue;
                    field.SetValue(target, Read(value, field.FieldType, field.GetValue(target)));
                }
            }
        }

        /// <summary>
        /// A value of the wrong JSON kind leaves the current value in place.
        /// </summary>
        private static object Read(JsonElement value, Type type, object current)
        {
            if (type == typeof(string)) return value.ValueKind == JsonValueKind.String ? value.GetString() : current;
            if (type == typeof(bool))
            {
                if (value.ValueKind == JsonValueKind.True) return true;
                if (value.ValueKind == JsonValueKind.False) return false;
                return current;
            }
            if (type.IsEnum)
            {
                if (value.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, value.GetInt64());
                return current;
            }
            if (type.IsPrimitive)
            {
                if (value.ValueKind != JsonValueKind.Number) return current;
                return Convert.ChangeType(value.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                if (value.ValueKind != JsonValueKind.Array) return current;
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, value.GetArrayLength());
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray()) array.SetValue(Read(item, elementType, Default(elementType)), index++);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value.ValueKind != JsonValueKind.Array) return current;
                Type elementType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in value.EnumerateArray()) list.Add(Read(item, elementType, Default(elementType)));
                return list;
            }
            if (value.ValueKind != JsonValueKind.Object || typeof(Object).IsAssignableFrom(type)) return current;
            object nested = current ?? Activator.CreateInstance(type, true);
            Fill(nested, value);
            return nested;
        }

        private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}

// Stand-in for UnityEngine (no registry serves it): JsonUtility over public and [SerializeField] fields, nested objects, arrays and List<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public partial class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                object target = Activator.CreateInstance(type, true);
                Fill(target, type, doc.RootElement);
                return target;
            }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
                Fill(objectToOverwrite, objectToOverwrite.GetType(), doc.RootElement);
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0);
            return sb.ToString();
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))) yield return f;
        }

        static void Fill(object target, Type type, JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in Fields(type))
                if (e.TryGetProperty(f.Name, out JsonElement v))
                {
                    object current = f.GetValue(target);
                    f.SetValue(target, Read(v, f.FieldType, current));
                }
        }

        static object Read(JsonElement v, Type t, object current)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
            if (t.IsEnum) return Enum.ToObject(t, v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : (object)v.GetInt64());
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (t.IsPrimitive || t == typeof(decimal))
            {
                double d = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : v.ValueKind == JsonValueKind.String ? double.Parse(v.GetString(), CultureInfo.InvariantCulture) : 0;
                return Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray)
            {
                Type et = t.GetElementType();
                if (v.ValueKind != JsonValueKind.Array) return Array.CreateInstance(et, 0);
                var arr = Array.CreateInstance(et, v.GetArrayLength());
                int i = 0;
                foreach (JsonElement x in v.EnumerateArray()) arr.SetValue(Read(x, et, null), i++);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                if (v.ValueKind == JsonValueKind.Array) foreach (JsonElement x in v.EnumerateArray()) list.Add(Read(x, et, null));
                return list;
            }
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (v.ValueKind != JsonValueKind.Object) return current ?? (t.IsValueType ? Activator.CreateInstance(t) : null);
            object o = current ?? Activator.CreateInstance(t, true);
            Fill(o, t, v);
            return o;
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(type))
            {
                if (!first) sb.Append(',');
                first = false;
                if (pretty) sb.Append('\n').Append(' ', 4 * (depth + 1));
                sb.Append('"').Append(f.Name).Append(pretty ? "\": " : "\":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (pretty && !first) sb.Append('\n').Append(' ', 4 * depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { sb.Append(JsonSerializer.Serialize((string)v ?? "")); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            Type et = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (et != null)
            {
                sb.Append('[');
                int i = 0;
                if (v != null)
                    foreach (object x in (IEnumerable)v)
                    {
                        if (i++ > 0) sb.Append(',');
                        WriteValue(sb, x, et, pretty, depth);
                    }
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            WriteObject(sb, v ?? Activator.CreateInstance(t, true), t, pretty, depth);
        }
    }
}

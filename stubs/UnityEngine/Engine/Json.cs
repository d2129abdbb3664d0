// Stand-in for Unity's JsonUtility: public and [SerializeField] fields, nested [Serializable] types, arrays, enums as ints; fields missing from the text keep their values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The fields Unity serializes: instance, public or [SerializeField], not readonly, not [NonSerialized], base types included.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
#pragma warning disable SYSLIB0050 // FieldAttributes.NotSerialized is how [NonSerialized] shows.
                    var declared = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType));
#pragma warning restore SYSLIB0050
                    list.InsertRange(0, declared);
                }

                fields = list.ToArray();
                fieldCache[type] = fields;
                return fields;
            }
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                WriteObject(writer, obj, 0);
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
            {
                foreach (var f in SerializedFields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            }

            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            switch (value)
            {
                case null when type == typeof(string):
                    w.WriteStringValue("");
                    return;
                case null when type.IsArray:
                    w.WriteStartArray();
                    w.WriteEndArray();
                    return;
                case null when !typeof(Object).IsAssignableFrom(type) && !type.IsValueType:
                    WriteObject(w, New(type), depth + 1);
                    return;
                // A null UnityEngine.Object field is written as null. A set one falls through to
                // WriteObject at the end and is written as a nested object of its own serialized
                // fields. Unity instead writes each such reference as an object holding its
                // instance ID.
                case null:
                    w.WriteNullValue();
                    return;
                case string s:
                    w.WriteStringValue(s);
                    return;
                case bool b:
                    w.WriteBooleanValue(b);
                    return;
                case Enum e:
                    w.WriteNumberValue(Convert.ToInt64(e));
                    return;
                case float f:
                    if (float.IsFinite(f)) w.WriteNumberValue(f);
                    else w.WriteNumberValue(0);
                    return;
                case double d:
                    if (double.IsFinite(d)) w.WriteNumberValue(d);
                    else w.WriteNumberValue(0);
                    return;
                case IList list when !(value is string):
                    w.WriteStartArray();
                    var elementType = type.GetElementType();
                    foreach (var item in list) WriteValue(w, item, elementType, depth + 1);
                    w.WriteEndArray();
                    return;
            }

            if (value.GetType().IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToInt64(value));
                return;
            }

            WriteObject(w, value, depth + 1);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // A MonoBehaviour, other Component or ScriptableObject type is created and filled
            // here. Unity refuses to make new instances of such types in FromJson, throwing
            // ArgumentException, and fills them only through FromJsonOverwrite.
            object obj = typeof(ScriptableObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) ? Activator.CreateInstance(type, true) : New(type);
            using (var doc = Parse(json))
            {
                obj = ReadInto(doc.RootElement, obj);
            }

            if (obj is ScriptableObject so) ScriptableObject.Created(so);
            return obj;
        }

        /// <summary>Bad JSON throws ArgumentException, as Unity's parser does.</summary>
        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static object New(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        /// <summary>Reads the object's fields from the element; fields missing from the text keep their values. Returns the (boxed) object.</summary>
        private static object ReadInto(JsonElement e, object obj)
        {
            if (e.ValueKind != JsonValueKind.Object) return obj;
            foreach (var f in SerializedFields(obj.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var v)) continue;
                f.SetValue(obj, ReadValue(v, f.FieldType, f.GetValue(obj)));
            }

            return obj;
        }

        private static object ReadValue(JsonElement v, Type type, object existing)
        {
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
            if (type.IsEnum)
            {
                if (v.ValueKind == JsonValueKind.String) return Enum.TryParse(type, v.GetString(), true, out var parsed) ? parsed : existing;
                return v.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, v.GetInt64()) : existing;
            }

            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (type.IsPrimitive)
            {
                if (v.ValueKind == JsonValueKind.String) return Convert.ChangeType(double.Parse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture), type);
                if (v.ValueKind != JsonValueKind.Number) return existing;
                if (type == typeof(float)) return v.GetSingle();
                if (type == typeof(double)) return v.GetDouble();
                return v.TryGetInt64(out var l) ? Convert.ChangeType(l, type) : Convert.ChangeType(Math.Truncate(v.GetDouble()), type);
            }

            if (type.IsArray)
            {
                if (v.ValueKind != JsonValueKind.Array) return existing;
                var elementType = type.GetElementType();
                var items = v.EnumerateArray().Select(x => ReadValue(x, elementType, DefaultFor(elementType))).ToArray();
                var array = Array.CreateInstance(elementType, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }

            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (v.ValueKind != JsonValueKind.Object) return existing;
                var so = (ScriptableObject)Activator.CreateInstance(type, true);
                ReadInto(v, so);
                ScriptableObject.Created(so);
                return so;
            }

            if (v.ValueKind != JsonValueKind.Object) return existing;
            return ReadInto(v, existing ?? New(type));
        }

        private static object DefaultFor(Type type)
        {
            if (type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return null;
            return type.IsArray ? null : type.IsPrimitive || type.IsEnum ? Activator.CreateInstance(type) : New(type);
        }
    }
}

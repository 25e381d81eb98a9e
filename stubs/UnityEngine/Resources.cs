// Stand-in for the Unity engine (not Unity's code): assets read from the Resources folder beside the
// program, and JsonUtility's rules handed on to System.Text.Json.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class TextAsset
    {
        readonly byte[] data;
        public TextAsset(byte[] data) { this.data = data; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    public static class Resources
    {
        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : class
        {
            if (typeof(T) == typeof(TextAsset))
                foreach (var extension in new[] { ".json", ".txt", ".bytes" })
                {
                    string file = Path.Combine(Folder, path + extension);
                    if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) as T;
                }
            return null;
        }
    }

    public static class JsonUtility
    {
        // Unity's rules: public fields of [Serializable] types, no properties; fields missing from the
        // text keep the values the constructor gave them.
        static readonly JsonSerializerOptions Options = Make(false), Pretty = Make(true);

        static JsonSerializerOptions Make(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo field) || field.IsDefined(typeof(NonSerializedAttribute))) info.Properties.RemoveAt(i);
            });
            return new JsonSerializerOptions
            {
                IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals | JsonNumberHandling.AllowReadingFromString,
                AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip,
            };
        }

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Options);
    }
}

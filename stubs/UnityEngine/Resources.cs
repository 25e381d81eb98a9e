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
    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(string name, byte[] data) { this.name = name; this.data = data; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    // Absent assets (prefabs, textures, audio, GLB models) load as null, as in Unity without them; an
    // audio clip present as a 16-bit .wav file loads with its name, channels and length (silent here).
    public static class Resources
    {
        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Shader)) return Shader.LoadPlaceholder(path) as T;
            if (typeof(T) == typeof(TextAsset))
                foreach (var extension in new[] { ".json", ".txt", ".bytes" })
                {
                    string file = Path.Combine(Folder, path + extension);
                    if (File.Exists(file)) return new TextAsset(Path.GetFileName(path), File.ReadAllBytes(file)) as T;
                }
            string wav = Path.Combine(Folder, path + ".wav");
            if (typeof(T) == typeof(AudioClip) && File.Exists(wav))
            {
                byte[] b = File.ReadAllBytes(wav);
                int channels = BitConverter.ToInt16(b, 22);
                return AudioClip.Create(Path.GetFileName(path), (b.Length - 44) / 2 / channels, channels, BitConverter.ToInt32(b, 24), false) as T;
            }
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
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
                // Unity writes a null string as "".
                foreach (JsonPropertyInfo property in info.Properties)
                    if (property.PropertyType == typeof(string) && property.Get != null) { var get = property.Get; property.Get = o => get(o) ?? ""; }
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

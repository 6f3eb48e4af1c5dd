// Stand-in for the Unity engine's Resources and JsonUtility: assets read from the Resources folder, JSON on Unity's field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Func<Object>> registered = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static Font legacy;

        /// <summary>Setting ZALMEVEL_RESOURCES; defaults to Resources beside the program.</summary>
        public static string Root
        {
            // Assets come from loose files under this folder, found by path plus extension,
            // whereas Unity reads the Resources folders packed into the build.
            get { var v = Environment.GetEnvironmentVariable("ZALMEVEL_RESOURCES"); return string.IsNullOrEmpty(v) ? Path.Combine(AppContext.BaseDirectory, "Resources") : v; }
        }

        /// <summary>Stub-only: a code-built asset that Load(path) returns.</summary>
        public static void Register(string path, Func<Object> make) { registered[path] = make; }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            if (loaded.TryGetValue((path, type), out var cached) && cached) return cached;
            var asset = Read(path, type);
            if (asset != null) { asset.name = Path.GetFileName(path); loaded[(path, type)] = asset; }
            return asset;
        }

        static string FileFor(string path, params string[] extensions) =>
            extensions.Select(e => Path.Combine(Root, path + e)).FirstOrDefault(File.Exists);

        static Object Read(string path, Type type)
        {
            if (registered.TryGetValue(path, out var make))
            {
                var made = make();
                return type.IsInstanceOfType(made) ? made : null;
            }
            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var file = FileFor(path, ".png", ".jpg", ".jpeg");
                if (file == null) return null;
                var texture = new Texture2D(2, 2);
                // The texture is decoded straight from the raw image file, so none of Unity's
                // texture import settings apply.
                return ImageConversion.LoadImage(texture, File.ReadAllBytes(file)) ? texture : null;
            }
            if (type == typeof(TextAsset))
            {
                var file = FileFor(path, ".json", ".txt", ".bytes", ".csv", ".xml");
                return file == null ? null : new TextAsset(File.ReadAllBytes(file));
            }
            if (type == typeof(Font))
            {
                var file = FileFor(path, ".ttf", ".otf");
                return file == null ? null : new Font(Path.GetFileNameWithoutExtension(file));
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                // ScriptableObject assets are read as JSON through the stub JsonUtility, even from
                // a .asset file, while Unity loads them from its own serialized asset data.
                var file = FileFor(path, ".json", ".asset");
                if (file == null) return null;
                var asset = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
                return asset;
            }
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Every Font request returns one shared Font named after the first path asked for, and
            // other types fall back to the Resources folder; Unity instead looks them up among its
            // built-in resources.
            if (typeof(T) == typeof(Font)) return (T)(Object)(legacy ??= new Font(Path.GetFileNameWithoutExtension(path)));
            return Load<T>(path);
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Here FromJson builds any type, including ScriptableObject and MonoBehaviour types;
            // Unity rejects those with an ArgumentException and fills them only through
            // FromJsonOverwrite.
            var value = Activator.CreateInstance(type, true);
            Fill(Parse(json), value);
            return value;
        }
        public static void FromJsonOverwrite(string json, object target) { if (!string.IsNullOrEmpty(json)) Fill(Parse(json), target); }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return Write(obj, obj.GetType(), 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        static JObject Parse(string json)
        {
            try
            {
                var token = JToken.Parse(json);
                return token as JObject ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    yield return f;
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.IsValueType && t.Namespace == "UnityEngine" || t.IsSerializable;
        }

        static void Fill(JObject json, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!json.TryGetValue(f.Name, out var token)) continue;
                if (Read(token, f.FieldType, f.GetValue(target), out var value)) f.SetValue(target, value);
            }
        }

        static bool Read(JToken token, Type type, object current, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) { value = token.Type == JTokenType.Null ? null : (string)token; return token.Type != JTokenType.Object && token.Type != JTokenType.Array; }
                if (type == typeof(bool)) { value = token.Type == JTokenType.Boolean ? (bool)token : token.Type == JTokenType.Integer && (long)token != 0; return token.Type == JTokenType.Boolean || token.Type == JTokenType.Integer; }
                if (type.IsEnum) { value = Enum.ToObject(type, token.Type == JTokenType.Integer ? (long)token : 0); return token.Type == JTokenType.Integer; }
                if (type.IsPrimitive || type == typeof(decimal))
                {
                    if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return false;
                    value = Convert.ChangeType(((JValue)token).Value, type, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(type))
                {
                    // Plain data files name engine assets by their Resources path.
                    if (token.Type == JTokenType.String) { value = Resources.Load((string)token, type); return true; }
                    return false;
                }
                if (type.IsArray || type.IsGenericType)
                {
                    if (!(token is JArray array)) return false;
                    var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in array) items.Add(Read(item, element, null, out var v) ? v : Default(element));
                    if (type.IsArray) { var a = Array.CreateInstance(element, items.Count); for (int i = 0; i < a.Length; i++) a.SetValue(items[i], i); value = a; }
                    else { var l = (IList)Activator.CreateInstance(type); foreach (var i in items) l.Add(i); value = l; }
                    return true;
                }
                if (!(token is JObject obj)) return false;
                var target = current ?? Activator.CreateInstance(type, true);
                Fill(obj, target);
                value = target;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { return false; }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : typeof(Object).IsAssignableFrom(t) ? null : Activator.CreateInstance(t, true);

        static JToken Write(object value, Type type, int depth)
        {
            if (type == typeof(string)) return new JValue((string)value ?? "");
            if (type.IsEnum) return new JValue(Convert.ToInt64(value));
            if (type == typeof(float)) return new JValue(double.Parse(((float)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture));
            if (type.IsPrimitive || type == typeof(decimal)) return new JValue(value);
            if (typeof(Object).IsAssignableFrom(type)) return new JObject { ["instanceID"] = value is Object o && o ? o.GetInstanceID() : 0 };
            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var array = new JArray();
                if (value is IEnumerable items && depth < 10) foreach (var item in items) array.Add(Write(item ?? Default(element), element, depth + 1));
                return array;
            }
            var json = new JObject();
            if (depth > 10) return json;
            value ??= Activator.CreateInstance(type, true);
            foreach (var f in Fields(type)) json[f.Name] = Write(f.GetValue(value), f.FieldType, depth + 1);
            return json;
        }
    }
}

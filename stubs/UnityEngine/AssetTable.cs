// Stand-in for asset storage: builds blank placeholder assets (GameObjects with their children and
// components, sprites, materials, defs) from a JSON table, for AssetBundle and Addressables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetTable
    {
        readonly Dictionary<string, JsonElement> specs = new();
        readonly Dictionary<string, Object> built = new();

        public AssetTable(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var p in doc.RootElement.GetProperty("assets").EnumerateObject()) specs[p.Name] = p.Value.Clone();
        }

        public IEnumerable<string> Keys => specs.Keys;
        public bool Contains(string key) => specs.ContainsKey(key);

        public Object Load(string key)
        {
            if (built.TryGetValue(key, out var o)) return o;
            if (!specs.TryGetValue(key, out var spec)) return null;
            string typeName = spec.TryGetProperty("type", out var t) ? t.GetString() : "GameObject";
            string name = spec.TryGetProperty("name", out var n) ? n.GetString() : Path.GetFileNameWithoutExtension(key.Split('/').Last());
            bool was = World.BuildingAssets;
            World.BuildingAssets = true;
            try
            {
                if (typeName == "GameObject")
                {
                    var root = new GameObject(name);
                    built[key] = root;
                    var fieldsToSet = new List<(Component, JsonElement)>();
                    Fill(root, spec, fieldsToSet);
                    foreach (var (component, f) in fieldsToSet) SetFields(component, f, root);
                    return root;
                }
                var type = FindType(typeName);
                var obj = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : (Object)Activator.CreateInstance(type, true);
                obj.name = name;
                built[key] = obj;
                if (spec.TryGetProperty("fields", out var fields)) SetFields(obj, fields, null);
                return obj;
            }
            finally { World.BuildingAssets = was; }
        }

        /// <summary>Builds the whole hierarchy first; fields are set once every part exists.</summary>
        void Fill(GameObject g, JsonElement spec, List<(Component, JsonElement)> fieldsToSet)
        {
            if (spec.TryGetProperty("components", out var comps))
                foreach (var c in comps.EnumerateArray())
                {
                    var type = FindType(c.ValueKind == JsonValueKind.String ? c.GetString() : c.GetProperty("type").GetString());
                    var component = type == typeof(Transform) ? g.transform : g.AddComponent(type);
                    if (c.ValueKind == JsonValueKind.Object && c.TryGetProperty("fields", out var f)) fieldsToSet.Add((component, f));
                }
            if (spec.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray())
                {
                    var cg = new GameObject(child.GetProperty("name").GetString());
                    cg.transform.SetParent(g.transform, false);
                    Fill(cg, child, fieldsToSet);
                }
        }

        void SetFields(object target, JsonElement fields, GameObject root)
        {
            foreach (var p in fields.EnumerateObject())
            {
                var type = target.GetType();
                var field = type.GetField(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var prop = field == null ? type.GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (field == null && prop == null) throw new InvalidDataException($"{type.Name} has no field {p.Name}");
                var valueType = field?.FieldType ?? prop.PropertyType;
                var value = Convert(p.Value, valueType, root);
                if (field != null) field.SetValue(target, value); else prop.SetValue(target, value);
            }
        }

        object Convert(JsonElement v, Type type, GameObject root)
        {
            if (v.ValueKind == JsonValueKind.Array)
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = v.EnumerateArray().Select(x => Convert(x, elem, root)).ToArray();
                if (type.IsArray) { var arr = Array.CreateInstance(elem, items.Length); for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i); return arr; }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in items) list.Add(x);
                return list;
            }
            if (v.ValueKind == JsonValueKind.Object)
            {
                if (v.TryGetProperty("asset", out var key))
                {
                    var asset = Load(key.GetString());
                    return asset is GameObject ag && typeof(Component).IsAssignableFrom(type) ? ag.GetComponent(type) : asset;
                }
                if (v.TryGetProperty("path", out var path))
                {
                    var t = path.GetString() == "" ? root.transform : root.transform.Find(path.GetString());
                    if (t == null) throw new InvalidDataException($"{root.name} has no child {path.GetString()}");
                    if (type == typeof(GameObject)) return t.gameObject;
                    return type == typeof(Transform) ? t : t.gameObject.GetComponent(type);
                }
                var obj = Activator.CreateInstance(type);
                foreach (var p in v.EnumerateObject())
                {
                    var f = type.GetField(p.Name);
                    f.SetValue(obj, Convert(p.Value, f.FieldType, root));
                }
                return obj;
            }
            if (type.IsEnum) return Enum.Parse(type, v.GetString());
            if (type == typeof(string)) return v.GetString();
            if (type == typeof(bool)) return v.GetBoolean();
            if (type == typeof(float)) return v.GetSingle();
            if (type == typeof(int)) return v.GetInt32();
            if (type == typeof(uint)) return v.GetUInt32();
            if (type == typeof(Vector3)) { var a = v.GetString().Split(',').Select(float.Parse).ToArray(); return new Vector3(a[0], a[1], a[2]); }
            return System.Convert.ChangeType(v.GetString(), type);
        }

        static readonly Dictionary<string, Type> types = new();
        public static Type FindType(string name)
        {
            if (types.TryGetValue(name, out var t)) return t;
            var all = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); } });
            var found = all.Where(x => x.FullName == name).ToList();
            if (found.Count == 0) found = all.Where(x => x.Name == name && typeof(Object).IsAssignableFrom(x)).ToList();
            if (found.Count != 1) throw new InvalidDataException($"asset type {name}: {found.Count} matches");
            return types[name] = found[0];
        }
    }

    public class AssetBundle : Object
    {
        AssetTable table;
        /// <summary>
        /// Treats the file as this program's JSON asset table and names the bundle after the file.
        /// A missing or unreadable file makes the AssetTable constructor throw, whereas Unity's
        /// LoadFromFile returns null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => new AssetBundle { table = new AssetTable(path), name = Path.GetFileName(path) };
        /// <summary>A sprite asked for as a texture gives its texture, as in the engine.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            var asset = LoadAsset(name);
            // A table sprite may have no texture, which a real sprite always has. The first
            // request for one as a texture makes an empty Texture2D named after the sprite and
            // keeps it on the sprite.
            if (asset is Sprite s && typeof(Texture).IsAssignableFrom(typeof(T))) return (s.texture ??= new Texture2D { name = s.name }) as T;
            return asset as T;
        }
        public Object LoadAsset(string name) => table.Load(name);
    }
}

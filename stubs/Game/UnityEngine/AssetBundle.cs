// Stand-in for UnityEngine.AssetBundle. There is no art here: a "bundle" is a small text file that
// lists each asset by name (prefabs with their components, fields and children; animator controllers
// with their parameters and clips), and missing art is a blank placeholder (named materials, shaders
// and clips with nothing behind them). The format, two spaces of indentation per level:
//
//   bundle <name>                              first line: the bundle's name
//   # a comment                                (whole lines; blank lines are skipped too)
//   shader <name> [unsupported] [passes=N]     optional: a shader's flags (default: supported, 1 pass)
//   prefab <name> [inactive] [layer=L]         a root asset: GameObject.CreateAsset, never awoken
//     <Component> field=value sub.field=value  adds a component (without Awake) to the object above
//     child <name> [inactive] [layer=L]        a child GameObject of the object above
//       <Component> ...                        ... and its components, one level deeper
//   controller <name> [parameters=a:Float,b:Bool,c:Trigger] [clips=clipA,clipB]
//
// Component types are looked up in this assembly (global namespace, then UnityEngine); the line
// "Transform ..." sets the object's own Transform instead of adding one. A field is a public or
// [SerializeField] field, or a public settable property; dotted names reach into nested objects and
// structs (m_itemData.m_shared.m_name=...), creating them if null. A value with spaces is written in
// double quotes. Values are parsed by the member's type: string (as written), int/float/... (invariant
// culture), bool, enums by name, Vector3 "x,y,z", Vector2 "x,y", Quaternion as Euler angles "x,y,z",
// Color "r,g,b[,a]", Material "name" or "name@shader" (one asset per name in the bundle; the default
// shader is "Standard"), Shader by name, RuntimeAnimatorController / AnimationClip by name of one in
// this bundle, GameObject by name of a prefab of this bundle (or "@child" for an object of the same
// prefab), a Component type as that component of the named prefab (or of "@child"), EffectList as
// comma-separated prefab names, and arrays / List<T> of any of these as comma-separated values.
// References are resolved after the whole file is read, so order does not matter. An unknown keyword,
// component type, field or name throws with the line number.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new();

        /// <summary>Every asset of the bundle: root prefabs, controllers, materials, shaders, clips.</summary>
        private readonly List<Object> _assets = new();

        private AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            using FileStream stream = File.OpenRead(path);
            return Load(stream, path);
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            return Load(stream, "stream");
        }

        private static AssetBundle Load(Stream stream, string source)
        {
            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true)) text = reader.ReadToEnd();
            string bundleName = BundleReader.ReadName(text, source);
            // As Unity: a second bundle of the same name is refused while the first is loaded.
            if (s_loaded.Any(b => b.name == bundleName))
            {
                Debug.LogError($"The AssetBundle '{source}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = bundleName };
            new BundleReader(text, source, bundle._assets).Read();
            s_loaded.Add(bundle);
            return bundle;
        }

        /// <summary>The named asset of type T (a Component type gives that component of the named prefab); null if none.</summary>
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        private Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = AssetKey(name);
            foreach (Object asset in _assets)
            {
                if (asset.destroyed || !string.Equals(asset.name, key, StringComparison.OrdinalIgnoreCase)) continue;
                if (type.IsInstanceOfType(asset)) return asset;
                if (typeof(Component).IsAssignableFrom(type) && asset is GameObject prefab && prefab.GetComponent(type) is Component component)
                    return component;
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object =>
            _assets.Where(a => !a.destroyed).OfType<T>().ToArray();

        public bool Contains(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string key = AssetKey(name);
            return _assets.Any(a => !a.destroyed && string.Equals(a.name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Frees the bundle; with true its loaded assets are destroyed too, as in Unity.</summary>
        /// <summary>Unity also finds an asset by its path in the bundle ("assets/x.prefab"): the short name is what counts here.</summary>
        private static string AssetKey(string name)
        {
            string key = name.Replace('\\', '/');
            int slash = key.LastIndexOf('/');
            if (slash >= 0) key = key.Substring(slash + 1);
            foreach (string extension in new[] { ".prefab", ".controller", ".mat", ".shader", ".anim", ".asset" })
                if (key.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return key.Substring(0, key.Length - extension.Length);
            return key;
        }
    }

    /// <summary>Reads the text format described at the top of this file.</summary>
    internal sealed class BundleReader
    {
        private sealed class Line
        {
            public int Number;
            public int Level;
            public List<string> Tokens;
        }

        private sealed class Assignment
        {
            public int Line;
            public object Target;
            public GameObject Root;
            public string Key;
            public string Value;
        }

        private readonly string _source;
        private readonly List<Line> _lines = new();
        private readonly List<Object> _assets;
        private readonly Dictionary<string, GameObject> _prefabs = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RuntimeAnimatorController> _controllers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (bool supported, int passes, int line)> _shaderFlags = new();
        private readonly Dictionary<string, Shader> _shaders = new();
        private readonly Dictionary<string, Material> _materials = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AnimationClip> _clips = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Assignment> _assignments = new();

        public BundleReader(string text, string source, List<Object> assets)
        {
            _source = source;
            _assets = assets;
            string[] raw = text.Split('\n');
            for (int i = 0; i < raw.Length; i++)
            {
                string line = raw[i].TrimEnd('\r', ' ', '\t');
                string trimmed = line.TrimStart(' ');
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                int spaces = line.Length - trimmed.Length;
                if (trimmed.StartsWith("\t")) throw Error(i + 1, "indent with spaces, not tabs");
                if (spaces % 2 != 0) throw Error(i + 1, "indentation must be two spaces per level");
                _lines.Add(new Line { Number = i + 1, Level = spaces / 2, Tokens = Tokenize(trimmed, i + 1) });
            }
        }

        /// <summary>The name on the first line, "bundle &lt;name&gt;".</summary>
        public static string ReadName(string text, string source)
        {
            string[] raw = text.Split('\n');
            for (int i = 0; i < raw.Length; i++)
            {
                string line = raw[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || parts[0] != "bundle")
                    throw new InvalidDataException($"asset bundle {source}, line {i + 1}: the first line must be 'bundle <name>'");
                return parts[1];
            }
            throw new InvalidDataException($"asset bundle {source}: empty, the first line must be 'bundle <name>'");
        }

        public void Read()
        {
            // Pass 1: objects, components, controllers and shader flags; field values are kept for pass 2,
            // so that a field may name a prefab that comes later in the file.
            var stack = new List<GameObject>();
            GameObject root = null;
            foreach (Line line in _lines.Skip(1))
            {
                string keyword = line.Tokens[0];
                if (line.Level == 0)
                {
                    root = null;
                    stack.Clear();
                    switch (keyword)
                    {
                        case "prefab":
                            root = ReadObject(line, null);
                            if (_prefabs.ContainsKey(root.name)) throw Error(line.Number, $"a prefab named '{root.name}' is already in the bundle");
                            _prefabs[root.name] = root;
                            _assets.Add(root);
                            Resources.Track(root);
                            stack.Add(root);
                            break;
                        case "controller":
                            ReadController(line);
                            break;
                        case "shader":
                            ReadShader(line);
                            break;
                        case "bundle":
                            throw Error(line.Number, "'bundle' may only be the first line");
                        default:
                            throw Error(line.Number, $"unknown keyword '{keyword}' (expected prefab, controller or shader)");
                    }
                    continue;
                }

                if (root == null) throw Error(line.Number, "indented line outside a prefab");
                if (line.Level > stack.Count) throw Error(line.Number, "indented too deep: no object at the level above");
                stack.RemoveRange(line.Level, stack.Count - line.Level);
                GameObject parent = stack[line.Level - 1];
                if (keyword == "child")
                {
                    GameObject child = ReadObject(line, parent);
                    stack.Add(child);
                }
                else
                {
                    ReadComponent(line, parent, root);
                }
            }

            // Pass 2: field values, now that every prefab, controller and shader flag is known.
            foreach (Assignment assignment in _assignments)
            {
                try
                {
                    SetPath(assignment.Target, assignment.Key.Split('.'), 0, assignment);
                }
                catch (InvalidDataException) { throw; }
                catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
                {
                    throw Error(assignment.Line, $"'{assignment.Key}={assignment.Value}': {e.Message}");
                }
            }
        }

        // ---- pass 1 ------------------------------------------------------------------------------

        private GameObject ReadObject(Line line, GameObject parent)
        {
            if (line.Tokens.Count < 2) throw Error(line.Number, $"'{line.Tokens[0]}' needs a name");
            GameObject go = GameObject.CreateAsset(line.Tokens[1]);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            foreach (string option in line.Tokens.Skip(2))
            {
                if (option == "inactive") go.SetActive(false);
                else if (option.StartsWith("layer="))
                {
                    string layerName = option.Substring("layer=".Length);
                    int layer = int.TryParse(layerName, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : LayerMask.NameToLayer(layerName);
                    if (layer < 0 || layer > 31) throw Error(line.Number, $"unknown layer '{layerName}'");
                    go.layer = layer;
                }
                else if (option.StartsWith("tag=")) go.tag = option.Substring("tag=".Length);
                else throw Error(line.Number, $"unknown option '{option}' (expected inactive, layer=<name> or tag=<tag>)");
            }
            return go;
        }

        private void ReadComponent(Line line, GameObject go, GameObject root)
        {
            string typeName = line.Tokens[0];
            Type type = FindComponentType(typeName);
            if (type == null) throw Error(line.Number, $"unknown component type '{typeName}'");
            Component component;
            if (type == typeof(Transform))
            {
                component = go.transform;
            }
            else
            {
                if (type.IsAbstract) throw Error(line.Number, $"component type '{typeName}' is abstract");
                // As GameObject.AddComponent does, but an asset's components are never awoken.
                component = (Component)Activator.CreateInstance(type, true);
                component.gameObject = go;
                go.components.Add(component);
            }
            foreach (string token in line.Tokens.Skip(1))
            {
                int eq = token.IndexOf('=');
                if (eq <= 0) throw Error(line.Number, $"'{token}': expected field=value");
                string key = token.Substring(0, eq);
                // Checked now, so an unknown field is reported even before pass 2.
                CheckPath(type, key.Split('.'), line.Number);
                _assignments.Add(new Assignment { Line = line.Number, Target = component, Root = root, Key = key, Value = token.Substring(eq + 1) });
            }
        }

        private static Type FindComponentType(string name)
        {
            Assembly assembly = typeof(AssetBundle).Assembly;
            Type type = assembly.GetType(name) ?? assembly.GetType("UnityEngine." + name)
                ?? assembly.GetType(name.Replace('.', '+')) ?? assembly.GetType("UnityEngine." + name.Replace('.', '+'));
            return type != null && typeof(Component).IsAssignableFrom(type) ? type : null;
        }

        private void ReadController(Line line)
        {
            if (line.Tokens.Count < 2) throw Error(line.Number, "'controller' needs a name");
            string name = line.Tokens[1];
            if (_controllers.ContainsKey(name)) throw Error(line.Number, $"a controller named '{name}' is already in the bundle");
            var controller = new RuntimeAnimatorController { name = name };
            foreach (string option in line.Tokens.Skip(2))
            {
                if (option.StartsWith("parameters="))
                {
                    foreach (string entry in List(option.Substring("parameters=".Length)))
                    {
                        string[] parts = entry.Split(':');
                        if (parts.Length != 2 || !Enum.TryParse(parts[1], false, out AnimatorControllerParameterType parameterType) || !Enum.IsDefined(parameterType))
                            throw Error(line.Number, $"parameter '{entry}': expected name:Float, name:Int, name:Bool or name:Trigger");
                        if (controller.parameters.Any(p => p.name == parts[0])) throw Error(line.Number, $"parameter '{parts[0]}' is declared twice");
                        controller.parameters.Add(new AnimatorControllerParameter { name = parts[0], type = parameterType });
                    }
                }
                else if (option.StartsWith("clips="))
                {
                    foreach (string clipName in List(option.Substring("clips=".Length))) controller.clips.Add(Clip(clipName));
                }
                else throw Error(line.Number, $"unknown option '{option}' (expected parameters=... or clips=...)");
            }
            _controllers[name] = controller;
            _assets.Add(controller);
        }

        private void ReadShader(Line line)
        {
            if (line.Tokens.Count < 2) throw Error(line.Number, "'shader' needs a name");
            string name = line.Tokens[1];
            bool supported = true;
            int passes = 1;
            foreach (string option in line.Tokens.Skip(2))
            {
                if (option == "unsupported") supported = false;
                else if (option.StartsWith("passes=") && int.TryParse(option.Substring("passes=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 0) passes = n;
                else throw Error(line.Number, $"unknown option '{option}' (expected unsupported or passes=<n>)");
            }
            if (_shaderFlags.ContainsKey(name)) throw Error(line.Number, $"shader '{name}' is declared twice");
            _shaderFlags[name] = (supported, passes, line.Number);
        }

        // ---- pass 2 ------------------------------------------------------------------------------

        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>A member a prefab can hold: a public or [SerializeField] field, or a public settable property.</summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, InstanceMembers | BindingFlags.DeclaredOnly);
                if (field != null && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField)))) return field;
            }
            // Most derived first, so a property hidden with "new" is the one found (GetProperty would be ambiguous).
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property.CanRead && property.SetMethod is { IsPublic: true } && property.GetIndexParameters().Length == 0 ? property : null;
            }
            return null;
        }

        private static Type MemberType(MemberInfo member) => member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;

        private void CheckPath(Type type, string[] path, int lineNumber)
        {
            for (int i = 0; i < path.Length; i++)
            {
                MemberInfo member = FindMember(type, path[i]);
                if (member == null) throw Error(lineNumber, $"'{type.Name}' has no field '{path[i]}'" + (i > 0 ? $" (in '{string.Join(".", path.Take(i + 1))}')" : ""));
                type = MemberType(member);
            }
        }

        /// <summary>Sets target.path[i..] and returns target (a boxed struct comes back changed, for the caller to store).</summary>
        private object SetPath(object target, string[] path, int i, Assignment a)
        {
            MemberInfo member = FindMember(target.GetType(), path[i]);
            Type type = MemberType(member);
            object value;
            if (i == path.Length - 1)
            {
                value = Parse(type, a.Value, a);
            }
            else
            {
                value = Get(member, target);
                if (value == null)
                {
                    if (type.IsAbstract || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                        throw Error(a.Line, $"'{string.Join(".", path.Take(i + 1))}' is empty and can't be made here");
                    value = Activator.CreateInstance(type, true);
                }
                value = SetPath(value, path, i + 1, a);
            }
            if (member is FieldInfo field) field.SetValue(target, value);
            else ((PropertyInfo)member).SetValue(target, value);
            return target;
        }

        private static object Get(MemberInfo member, object target) =>
            member is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)member).GetValue(target);

        private object Parse(Type type, string raw, Assignment a)
        {
            if (type == typeof(string)) return raw;
            if (type == typeof(bool))
            {
                if (bool.TryParse(raw, out bool b)) return b;
                throw Error(a.Line, $"'{a.Key}': '{raw}' is not true or false");
            }
            if (type.IsEnum)
            {
                if (raw.Length == 0 || char.IsDigit(raw[0]) || raw[0] == '-') throw Error(a.Line, $"'{a.Key}': give {type.Name} by name, not '{raw}'");
                if (!Enum.TryParse(type, raw, false, out object e)) throw Error(a.Line, $"'{a.Key}': {type.Name} has no member '{raw}'");
                return e;
            }
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            if (type == typeof(Vector3)) { float[] v = Floats(raw, 3, a); return new Vector3(v[0], v[1], v[2]); }
            if (type == typeof(Vector2)) { float[] v = Floats(raw, 2, a); return new Vector2(v[0], v[1]); }
            if (type == typeof(Quaternion)) { float[] v = Floats(raw, 3, a); return Quaternion.Euler(v[0], v[1], v[2]); }
            if (type == typeof(Color))
            {
                string[] parts = raw.Split(',');
                float[] v = Floats(raw, parts.Length == 4 ? 4 : 3, a);
                var color = new Color(v[0], v[1], v[2]);
                if (v.Length == 4) color.a = v[3];
                return color;
            }
            if (type == typeof(Material)) return Material(raw, a);
            if (type == typeof(Shader)) return Shader(raw);
            if (type == typeof(AnimationClip)) return Clip(raw);
            if (typeof(RuntimeAnimatorController).IsAssignableFrom(type))
            {
                if (!_controllers.TryGetValue(raw, out RuntimeAnimatorController controller) || !type.IsInstanceOfType(controller))
                    throw Error(a.Line, $"'{a.Key}': no controller '{raw}' in this bundle");
                return controller;
            }
            if (type == typeof(GameObject)) return Reference(raw, a);
            if (typeof(Component).IsAssignableFrom(type))
            {
                GameObject go = Reference(raw, a);
                Component component = go.GetComponent(type) ?? go.GetComponentsInChildren<Component>(true).FirstOrDefault(type.IsInstanceOfType);
                if (component == null) throw Error(a.Line, $"'{a.Key}': '{raw}' has no {type.Name}");
                return component;
            }
            if (type == typeof(EffectList))
            {
                return new EffectList
                {
                    m_effectPrefabs = List(raw).Select(n => new EffectList.EffectData { m_prefab = Reference(n, a) }).ToArray()
                };
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                string[] items = List(raw);
                Array array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Parse(element, items[i], a), i);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (string item in List(raw)) list.Add(Parse(element, item, a));
                return list;
            }
            throw Error(a.Line, $"'{a.Key}': a value of type {type.Name} can't be written in a bundle file");
        }

        /// <summary>A prefab of this bundle by name, or "@name": an object of the same prefab (the root or any child).</summary>
        private GameObject Reference(string name, Assignment a)
        {
            if (name.StartsWith("@"))
            {
                string childName = name.Substring(1);
                Transform found = a.Root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.gameObject.name == childName);
                if (found == null) throw Error(a.Line, $"'{a.Key}': prefab '{a.Root.name}' has no object '{childName}'");
                return found.gameObject;
            }
            if (!_prefabs.TryGetValue(name, out GameObject prefab)) throw Error(a.Line, $"'{a.Key}': no prefab '{name}' in this bundle");
            return prefab;
        }

        /// <summary>One material per name in the bundle; "name@shader" gives its shader, the first mention decides.</summary>
        private Material Material(string raw, Assignment a)
        {
            int at = raw.IndexOf('@');
            string name = at < 0 ? raw : raw.Substring(0, at);
            string shaderName = at < 0 ? null : raw.Substring(at + 1);
            if (name.Length == 0 || shaderName is { Length: 0 }) throw Error(a.Line, $"'{a.Key}': material '{raw}': expected name or name@shader");
            if (_materials.TryGetValue(name, out Material material))
            {
                if (shaderName != null && material.shader.name != shaderName)
                    throw Error(a.Line, $"'{a.Key}': material '{name}' already has shader '{material.shader.name}'");
                return material;
            }
            material = new Material(Shader(shaderName ?? "Standard")) { name = name };
            _materials[name] = material;
            _assets.Add(material);
            return material;
        }

        private Shader Shader(string name)
        {
            if (_shaders.TryGetValue(name, out Shader shader)) return shader;
            (bool supported, int passes, int _) = _shaderFlags.TryGetValue(name, out var flags) ? flags : (true, 1, 0);
            shader = new Shader(name, supported, passes);
            _shaders[name] = shader;
            _assets.Add(shader);
            return shader;
        }

        private AnimationClip Clip(string name)
        {
            if (_clips.TryGetValue(name, out AnimationClip clip)) return clip;
            clip = new AnimationClip { name = name };
            _clips[name] = clip;
            _assets.Add(clip);
            return clip;
        }

        // ---- text --------------------------------------------------------------------------------

        private static string[] List(string raw) =>
            raw.Length == 0 ? Array.Empty<string>() : raw.Split(',').Select(s => s.Trim()).ToArray();

        private float[] Floats(string raw, int count, Assignment a)
        {
            string[] parts = raw.Split(',');
            if (parts.Length != count) throw Error(a.Line, $"'{a.Key}': expected {count} numbers separated by commas, got '{raw}'");
            return parts.Select(p => float.Parse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Splits on spaces; a double-quoted part (field="a b") keeps its spaces, without the quotes.</summary>
        private List<string> Tokenize(string line, int number)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted)
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(c);
                any = true;
            }
            if (quoted) throw Error(number, "unclosed quote");
            if (any) tokens.Add(current.ToString());
            return tokens;
        }

        private InvalidDataException Error(int line, string message) =>
            new($"asset bundle {_source}, line {line}: {message}");
    }
}

// Stand-in for the engine's asset bundles: a bundle is UTF-8 text, one asset a line `<Type> <name>`, loaded as blank assets of those types and names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // A blank asset has only what loading code reads: a Material line may name its shader after its own name
    // (`Material <name> <shader>`); a Texture2D is 2x2 and clear; a Mesh is a unit placeholder box; a GameObject is a model
    // prefab (MeshFilter, MeshRenderer, empty BoxCollider). A name starting with "Assets/" is a path: the asset is named by
    // its file name without extension and found by either.
    public class AssetBundle : Object
    {
        private readonly List<(string path, Object asset)> assets = new();
        private bool unloaded;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return LoadFromMemory(buffer.ToArray());
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0 || binary.Contains((byte)0)) return null;
            var bundle = new AssetBundle();
            foreach (string line in new UTF8Encoding(false, true).GetString(binary).Split('\n'))
            {
                string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length < 2) continue;
                string typeName = parts[0], path = parts[1];
                string name = path.StartsWith("Assets/") ? Path.GetFileNameWithoutExtension(path) : path;
                Object asset = typeName switch
                {
                    "Shader" => Shader.Find(name),
                    "Material" => new Material(parts.Length > 2 ? Shader.Find(parts[2]) : null),
                    "Texture2D" => new Texture2D(2, 2),
                    "Mesh" => new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) },
                    "GameObject" => Model(name),
                    _ => Blank(typeName),
                };
                asset.name = name;
                bundle.assets.Add((path, asset));
            }
            return bundle;
        }

        private static GameObject Model(string name)
        {
            GameObject go = StandIn.Host.NewPrefab(name);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = Vector3.zero;
            return go;
        }

        private static Object Blank(string typeName)
        {
            Type type = typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(Object).IsAssignableFrom(t))
                ?? throw new InvalidDataException($"Asset bundle lists an unknown asset type '{typeName}'.");
            return typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : (Object)Activator.CreateInstance(type, true);
        }

        public T LoadAsset<T>(string name) where T : Object =>
            unloaded ? null : assets.Where(a => a.path == name || a.asset.name == name).Select(a => a.asset).OfType<T>().FirstOrDefault();

        public T[] LoadAllAssets<T>() where T : Object => unloaded ? Array.Empty<T>() : assets.Select(a => a.asset).OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in assets) Destroy(a.asset);
            unloaded = true;
        }
    }
}

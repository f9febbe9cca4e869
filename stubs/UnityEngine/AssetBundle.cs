// Stand-in for Unity's AssetBundle. A real bundle is a binary file made by the Unity editor; this one
// reads a small text format of its own, which describes sounds and blank models:
//
//   # a comment; blank lines are skipped; tokens are separated by spaces; numbers use '.'
//   sound <name> <seconds>        an AudioClip of that length (mono, 44100 Hz)
//   model <name>                  starts a model: a GameObject of that name
//   part <name> <slot> <px> <py> <pz> <sx> <sy> <sz> [mesh=<w>x<h>] [parent=<part>]
//                                 a child of the current model (or of an earlier part of it named
//                                 by parent=) at local position p and local scale s, holding a
//                                 MeshFilter with a readable quad mesh (w by h metres, 1x1 unless
//                                 mesh= says otherwise; 4 vertices in the XY plane centred on the
//                                 origin, uvs 0..1, normals -Z, triangles 0,3,2,0,2,1) and a
//                                 MeshRenderer whose one material is named <slot> (Standard shader;
//                                 parts with the same slot share one material)
//   sprite <name> <w> <h>         a Sprite covering a blank white texture of w by h pixels
//
// Models live under Engine.PrefabRoot, an inactive object: they are asleep and outside the world,
// and Instantiate makes active copies of them. LoadFromFile returns null (and logs why) for a file
// that cannot be read or holds a line it does not understand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try { bundle.Parse(lines); }
            catch (FormatException e)
            {
                Debug.LogError("Could not read asset bundle " + path + ": " + e.Message);
                bundle.Unload(true);
                return null;
            }
            return bundle;
        }

        private void Parse(string[] lines)
        {
            var materials = new Dictionary<string, Material>();
            GameObject model = null;
            var parts = new Dictionary<string, Transform>();
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                string where = "line " + (n + 1) + ": ";
                float Num(int i) => i < t.Length && float.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                    ? f : throw new FormatException(where + "expected a number as token " + (i + 1));
                switch (t[0])
                {
                    case "sound" when t.Length == 3:
                        m_assets.Add(AudioClip.Create(t[1], Math.Max(1, (int)MathF.Round(Num(2) * 44100f)), 1, 44100, false));
                        break;
                    case "model" when t.Length == 2:
                        model = new GameObject(t[1]);
                        model.transform.SetParent(Engine.PrefabRoot, false);
                        parts.Clear();
                        m_assets.Add(model);
                        break;
                    case "part" when t.Length >= 9:
                        if (!model) throw new FormatException(where + "part before any model");
                        Transform parent = model.transform;
                        float w = 1f, h = 1f;
                        for (int i = 9; i < t.Length; i++)
                        {
                            if (t[i].StartsWith("parent=", StringComparison.Ordinal))
                            {
                                if (!parts.TryGetValue(t[i].Substring(7), out parent))
                                    throw new FormatException(where + "no earlier part " + t[i].Substring(7) + " in model " + model.name);
                            }
                            else if (t[i].StartsWith("mesh=", StringComparison.Ordinal))
                            {
                                string[] wh = t[i].Substring(5).Split('x');
                                if (wh.Length != 2 || !float.TryParse(wh[0], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                                    || !float.TryParse(wh[1], NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                                    throw new FormatException(where + "mesh= wants <w>x<h>");
                            }
                            else throw new FormatException(where + "unknown option " + t[i]);
                        }
                        if (!materials.TryGetValue(t[2], out Material mat))
                            materials[t[2]] = mat = new Material(Shader.Find("Standard")) { name = t[2] };
                        var go = new GameObject(t[1]);
                        go.transform.SetParent(parent, false);
                        go.transform.localPosition = new Vector3(Num(3), Num(4), Num(5));
                        go.transform.localScale = new Vector3(Num(6), Num(7), Num(8));
                        go.AddComponent<MeshFilter>().sharedMesh = Quad(t[1], w, h);
                        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                        parts[t[1]] = go.transform;
                        break;
                    case "sprite" when t.Length == 4:
                        var tex = new Texture2D((int)Num(2), (int)Num(3), TextureFormat.RGBA32, false) { name = t[1] };
                        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        sprite.name = t[1];
                        m_assets.Add(sprite);
                        break;
                    default:
                        throw new FormatException(where + "cannot read \"" + line.Trim() + "\"");
                }
            }
        }

        /// <summary>A readable w by h quad in the XY plane facing -Z, with full 0..1 uvs.</summary>
        private static Mesh Quad(string name, float w, float h)
        {
            float x = w / 2f, y = h / 2f;
            var m = new Mesh { name = name };
            m.vertices = new[] { new Vector3(-x, -y, 0f), new Vector3(x, -y, 0f), new Vector3(x, y, 0f), new Vector3(-x, y, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 3, 2, 0, 2, 1 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>The first asset of type T with that name (compared ignoring case), else null.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object o in m_assets)
                if (o is T t && Alive(o) && string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in m_assets) if (o is T t && Alive(o)) list.Add(t);
            return list.ToArray();
        }

        /// <summary>Closes the bundle; with true its loaded assets are destroyed as well.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object o in m_assets) DestroyImmediate(o);
            m_assets.Clear();
            DestroyImmediate(this);
        }
    }
}

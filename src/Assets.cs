/*
 * Loads an asset bundle of sounds, icons and models, builds materials, textures and a mesh in
 * code, and registers a craftable mirror item, a hidden photo item, a cauldron piece and three
 * picture frames with Jotunn. LoadBundle has to run first, because Sound, IconSprite and Model
 * read the dictionaries and bundle it fills. Build then calls FindBaseMaterials before any Build*
 * step, since every material Mat generates is cloned from the Standard reference found there. Mat
 * caches each generated material by slot name, and ApplyMaterials uses it to swap the bundle's
 * placeholder materials on every instantiated model. The audio helpers route sources through a
 * vanilla mixer group that Build borrows, and the noise, frost and quad assets are created on
 * first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace VolvaMirror
{
    /// <summary>
    /// Holds all of its state in static fields, so every caller shares one bundle, one material
    /// cache and one mixer group for the life of the process.
    /// </summary>
    public static class Assets
    {
        public const string MirrorItem = "VM_Mirror";
        public const string PhotoItem = "VM_Photo";
        public const string Cauldron = "VM_Cauldron";
        /// <summary>
        /// Indexed by frame size 0, 1, 2 for small, medium and large. This order has to match the
        /// names array and the "sml" letters in BuildFrame.
        /// </summary>
        public static readonly string[] Frames = { "VM_FrameS", "VM_FrameM", "VM_FrameL" };

        /// <summary>
        /// Stays null until LoadBundle succeeds, and Model returns null while it is unset.
        /// </summary>
        private static AssetBundle s_bundle;
        /// <summary>
        /// Keyed by the clip's asset name, as Sound is called with it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> s_sounds = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Keyed by slot name, which is the material name used in the bundle's models.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();
        private static Mesh s_quad;

        /// <summary>
        /// Identity until BuildMirror replaces it with the result of TorchGrip.
        /// </summary>
        public static Quaternion HandBase { get; private set; } = Quaternion.identity;

        /// <summary>
        /// Expects a file named "volvamirror" in dir. Returns false and logs an error if the file
        /// is absent or Unity cannot load it, and leaves the dictionaries empty in that case.
        /// </summary>
        public static bool LoadBundle(string dir)
        {
            string path = Path.Combine(dir, "volvamirror");
            if (!File.Exists(path)) { Plugin.Log.LogError("Asset bundle not found: " + path); return false; }
            s_bundle = AssetBundle.LoadFromFile(path);
            if (!s_bundle) { Plugin.Log.LogError("Could not load " + path); return false; }
            // The indexer assignment means a repeated asset name overwrites the earlier entry
            // instead of throwing, so the last one loaded wins.
            foreach (AudioClip c in s_bundle.LoadAllAssets<AudioClip>()) s_sounds[c.name] = c;
            foreach (Sprite s in s_bundle.LoadAllAssets<Sprite>()) s_icons[s.name] = s;
            Plugin.Log.LogInfo("Bundle loaded: " + s_sounds.Count + " sounds, " + s_icons.Count + " icons");
            return true;
        }

        /// <summary>
        /// Returns null for an unknown name, because TryGetValue leaves the out value at its
        /// default.
        /// </summary>
        public static AudioClip Sound(string n) { s_sounds.TryGetValue(n, out AudioClip c); return c; }

        // spatial audio through the Sound mixer, so the settings sliders steer
        // our sounds like every vanilla effect
        private static AudioMixerGroup s_sfx;
        /// <summary>
        /// Does nothing until Build has found a vanilla mixer group, so sources set up earlier keep
        /// Unity's default output.
        /// </summary>
        public static void SetMixer(AudioSource a)
        {
            if (s_sfx) a.outputAudioMixerGroup = s_sfx;
        }
        /// <summary>
        /// Fully 3D with linear falloff, so a sound is at full level within 1 m and fades to
        /// silence at maxDist. Doppler is switched off, so moving listeners hear no pitch shift.
        /// </summary>
        public static void Setup3D(AudioSource a, float maxDist = 12f)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 1f;
            a.maxDistance = maxDist;
            a.dopplerLevel = 0f;
            SetMixer(a);
        }
        /// <summary>
        /// Returns silently if the clip is not in the bundle. The volume is scaled by the
        /// Plugin.Volume setting, so with vol 0.8 and the setting at 0.5 the clip plays at 0.4.
        /// </summary>
        public static void PlayAt(string clip, Vector3 pos, float vol, float maxDist = 12f)
        {
            AudioClip c = Sound(clip);
            if (!c) return;
            var go = new GameObject("vm_sfx") { transform = { position = pos } };
            var a = go.AddComponent<AudioSource>();
            Setup3D(a, maxDist);
            a.PlayOneShot(c, vol * Plugin.Volume.Value);
            // The temporary object outlives the clip by 0.2 s, so the one-shot is not cut off when
            // it is destroyed.
            UnityEngine.Object.Destroy(go, c.length + 0.2f);
        }

        /// <summary>
        /// Treats names as a fallback list: only the first prefab that exists is spawned, and then
        /// the method returns. It does nothing when no ZNetScene is present.
        /// </summary>
        public static void PlayVanillaFx(string[] names, Vector3 pos)
        {
            if (!ZNetScene.instance) return;
            foreach (string n in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(n);
                if (prefab)
                {
                    ZNetView.m_forceDisableInit = true; // effect prefabs have ZNetViews
                    // The finally block clears the flag even if Instantiate throws, so later
                    // instantiations elsewhere still initialise their network views normally.
                    try { UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity); }
                    finally { ZNetView.m_forceDisableInit = false; }
                    return;
                }
            }
        }

        private static Texture2D s_noise;
        private static Texture2D s_frost;

        // subtle neutral grain used as the base texture of the generated
        // materials, so it reads as luminance on any tint
        private static Texture2D Noise()
        {
            if (s_noise) return s_noise;
            s_noise = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, name = "vm_noise" };
            System.Random rng = new System.Random(77);
            Color[] px = new Color[32 * 32];
            for (int i = 0; i < px.Length; i++)
            {
                // Each pixel is an opaque grey between 0.88 and 1.0, so multiplying by it darkens
                // a tint by at most 12%.
                float v = 0.88f + (float)rng.NextDouble() * 0.12f;
                px[i] = new Color(v, v, v, 1f);
            }
            s_noise.SetPixels(px);
            s_noise.Apply();
            return s_noise;
        }
        // frost etching overlay for the mirror glass
        public static Texture2D FrostTexture()
        {
            if (s_frost) return s_frost;
            const int N = 512;
            float[] h = new float[N * N];
            System.Random rng = new System.Random(5);
            // jitter random walks growing inward from the edges, with
            // secondary twigs that die out
            void Branch(float x, float y, float ang, float len, int depth)
            {
                // Each iteration advances one pixel along ang. Because len is a float, twigs with
                // fractional lengths such as 27.4 run 28 steps.
                for (int i = 0; i < len; i++)
                {
                    x += Mathf.Cos(ang);
                    y += Mathf.Sin(ang);
                    // Turns the heading by up to 0.125 rad either way per step, which makes the
                    // line wander.
                    ang += (float)(rng.NextDouble() - 0.5) * 0.25f;
                    int ix = (int)x, iy = (int)y;
                    // Walks stop one pixel short of the right and top borders, so the ix + 1 and
                    // iy + 1 neighbours written below always stay inside the array.
                    if (ix < 0 || iy < 0 || ix >= N - 1 || iy >= N - 1) return;
                    // The intensity fades linearly along the walk, from 1 at the start to 0.4 at
                    // the end. For a walk of len 100, step 50 gives 1 - 0.5 * 0.6 = 0.7.
                    float s = 1f - i / len * 0.6f;
                    // Max keeps the brightest value where walks cross. The half-strength right and
                    // upper neighbours thicken each line to about two pixels.
                    h[iy * N + ix] = Mathf.Max(h[iy * N + ix], s);
                    h[iy * N + ix + 1] = Mathf.Max(h[iy * N + ix + 1], s * 0.5f);
                    h[(iy + 1) * N + ix] = Mathf.Max(h[(iy + 1) * N + ix], s * 0.5f);
                    // At each step there is a 6% chance of a twig that turns 0.9 rad left or right
                    // and runs 45% of the parent's length. Nesting stops at depth 3.
                    if (depth < 3 && rng.NextDouble() < 0.06)
                        Branch(x, y, ang + (rng.NextDouble() < 0.5 ? 0.9f : -0.9f), len * 0.45f, depth + 1);
                }
            }
            // walk % 4 cycles through the edges: 0 is the left edge heading +X, 1 the right edge
            // heading -X, 2 the bottom heading +Y, 3 the top heading -Y. Of the 70 walks, 18, 18,
            // 17 and 17 start on each edge.
            for (int walk = 0; walk < 70; walk++)
            {
                int edge = walk % 4;
                // The start point is uniform along the chosen edge, anywhere in 0 to 512.
                float along = (float)rng.NextDouble() * N;
                float x = edge == 1 ? N - 1 : (edge == 0 ? 0 : along);
                float y = edge == 3 ? N - 1 : (edge == 2 ? 0 : along);
                // The inward heading is spread by up to 0.6 rad either way, and each trunk runs 60
                // to 180 steps.
                float a = (edge == 2 ? Mathf.PI / 2 : edge == 1 ? Mathf.PI : edge == 0 ? 0f : -Mathf.PI / 2)
                          + (float)(rng.NextDouble() - 0.5) * 1.2f;
                Branch(x, y, a, 60f + (float)rng.NextDouble() * 120f, 0);
            }
            // the clouded rim of a Valheim mirror: transparency deepens toward
            // the frame over the outermost ~12% + noisy frost, soft like the
            // real etching
            s_frost = new Texture2D(N, N, TextureFormat.RGBA32, false)
            { name = "vm_frost", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // d is the distance to the nearest border, divided so that it is 0 at the edge
                    // and 1 at the centre. For example, a pixel 32 from the edge gets d = 32 / 256
                    // = 0.125.
                    float d = Mathf.Min(Mathf.Min(x, N - 1 - x), Mathf.Min(y, N - 1 - y)) / (N / 2f);
                    // Rim fog is 0.55 at the border and reaches zero at d = 0.25, which is 64
                    // pixels in. At d = 0.125 it is 0.55 - 0.275 = 0.275.
                    float b = Mathf.Clamp01(0.55f - d * 2.2f);
                    float a = Mathf.Clamp01(h[y * N + x] * 0.9f + b);
                    // Every pixel gets the same pale blue-white colour, so only alpha carries the
                    // pattern.
                    px[y * N + x] = new Color32(225, 245, 255, (byte)(a * 255));
                }
            s_frost.SetPixels32(px);
            s_frost.Apply();
            return s_frost;
        }

        // find a real vanilla material by probing a few known prefab layouts
        private static Material Pick(string[] prefabs, Func<string, bool> shaderOk, Func<string, bool> nameOk)
        {
            foreach (string p in prefabs)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(p);
                if (!prefab) continue;
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m && m.shader && shaderOk(m.shader.name) && nameOk(m.name.ToLowerInvariant()))
                        return m;
            }
            return null;
        }
        private static void FindBaseMaterials()
        {
            // s_wood may stay null if none of these prefabs yields a match. FromVanilla then keeps
            // the noise texture for the wood slots.
            s_wood = Pick(new[] { "wood_wall", "wood_floor", "piece_chair", "piece_table" },
                s => s.Contains("Piece") && !s.Contains("Snow"),
                m => m.Contains("wood") && !m.Contains("snow"));
            // When no stone material is found, stone falls back to the wood material.
            s_stone = Pick(new[] { "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2", "piece_stonecutter" },
                s => s.Contains("Piece") && !s.Contains("Snow"),
                m => m.Contains("stone") && !m.Contains("snow")) ?? s_wood;
            // Standard shader reference: a vanilla creature material, else a
            // fresh Standard material
            Material creature = Pick(new[] { "Boar" }, s => s == "Standard", m => true);
            s_standard = creature ? creature : new Material(Shader.Find("Standard"));
            Plugin.Log.LogInfo("Materials: wood=" + Name(s_wood) + " stone=" + Name(s_stone)
                               + " standard=" + Name(s_standard));
        }
        /// <summary>
        /// Logging helper that prints "none" for a missing material.
        /// </summary>
        private static string Name(Material m) => m ? m.name + " [" + m.shader.name + "]" : "none";
        private static Material s_wood, s_stone, s_standard;

        // material for a slot name used in the bundle's models
        public static Material Mat(string slot)
        {
            if (s_mats.TryGetValue(slot, out Material mat) && mat) return mat;

            // Clones the Standard reference under the slot name and clears its normal and metallic
            // maps, so only the constants set here and the noise albedo shape the look. Emission,
            // when given, is also marked realtime for global illumination.
            Material Standard(Color c, float metal, float smooth, Color? emit = null)
            {
                Material m = new Material(s_standard) { name = slot };
                m.SetTexture("_MainTex", Noise());
                m.SetTexture("_BumpMap", null);
                m.SetTexture("_MetallicGlossMap", null);
                m.SetColor("_Color", c);
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", smooth);
                if (emit.HasValue)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", emit.Value);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else
                {
                    m.DisableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", Color.black);
                }
                return m;
            }
            // Gives the colour tint a real vanilla albedo where one exists. If the vanilla
            // material is null or has no main texture, the noise texture set by Standard remains.
            Material FromVanilla(Material vanilla, Color c)
            {
                Material m = Standard(c, 0f, 0.12f);
                Texture tex = vanilla && vanilla.HasProperty("_MainTex") ? vanilla.GetTexture("_MainTex") : null;
                if (tex) m.SetTexture("_MainTex", tex);
                return m;
            }

            switch (slot)
            {
                case "VM_Wood": mat = FromVanilla(s_wood, new Color(0.95f, 0.85f, 0.75f)); break;
                case "VM_WoodDark": mat = FromVanilla(s_wood, new Color(0.5f, 0.38f, 0.3f)); break;
                case "VM_Stone": mat = FromVanilla(s_stone, Color.white); break;
                case "VM_Canvas": mat = Standard(new Color(0.9f, 0.85f, 0.74f), 0f, 0.1f); break;
                case "VM_Leather": mat = Standard(new Color(0.38f, 0.22f, 0.13f), 0f, 0.3f); break;
                case "VM_Rope": mat = Standard(new Color(0.66f, 0.54f, 0.35f), 0f, 0.1f); break;
                case "VM_Raven": mat = Standard(new Color(0.07f, 0.07f, 0.09f), 0.2f, 0.55f); break;
                case "VM_Feather": mat = Standard(new Color(0.1f, 0.1f, 0.13f), 0.1f, 0.4f); break;
                case "VM_Beak": mat = Standard(new Color(0.5f, 0.42f, 0.22f), 0.3f, 0.4f); break;
                case "VM_Bronze": mat = Standard(new Color(0.72f, 0.5f, 0.24f), 0.85f, 0.55f); break;
                case "VM_Glass":
                    mat = Standard(new Color(0.78f, 0.84f, 0.88f), 1f, 0.95f, new Color(0.02f, 0.05f, 0.06f));
                    break;
                case "VM_Rune":
                    mat = Standard(new Color(0.1f, 0.6f, 0.58f), 0f, 0.5f, new Color(0.15f, 1.1f, 1f));
                    break;
                case "VM_Liquid":
                    mat = Standard(new Color(0.1f, 0.45f, 0.5f), 0.2f, 0.92f, new Color(0.1f, 0.7f, 0.75f));
                    break;
                // Uses the same parchment tint as VM_Canvas. This cached material is the template
                // that NewPhotoMaterial copies.
                case PhotoItem: mat = Standard(new Color(0.9f, 0.85f, 0.74f), 0f, 0.12f); break;
                default: return null;
            }
            s_mats[slot] = mat;
            return mat;
        }

        // swap the bundle's placeholder materials for the generated ones
        public static void ApplyMaterials(GameObject root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back below for the swap to take effect.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    string n = mats[i].name;
                    int sp = n.IndexOf(' ');
                    if (sp > 0) n = n.Substring(0, sp);
                    Material m = Mat(n);
                    if (m) mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Each photo gets its own copy, so SetPhoto can change one picture's texture without
        /// touching the cached template or other photos.
        /// </summary>
        public static Material NewPhotoMaterial()
        {
            return new Material(Mat(PhotoItem)) { name = "VM_PhotoInstance" };
        }

        /// <summary>
        /// A null material is ignored. With a texture, the photo is dimmed to 0.9 and given faint
        /// self-emission from the same image, both scaled by brightness: brightness 2 gives colour
        /// 1.8 and emission 0.24. Without a texture it shows as blank parchment with emission off.
        /// </summary>
        public static void SetPhoto(Material m, Texture tex, float brightness = 1f)
        {
            if (!m) return;
            if (tex)
            {
                m.mainTexture = tex;
                m.color = new Color(0.9f, 0.9f, 0.9f) * brightness;
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", tex);
                m.SetColor("_EmissionColor", Color.white * 0.12f * brightness);
                return;
            }
            m.mainTexture = Texture2D.whiteTexture;
            m.color = new Color(0.86f, 0.81f, 0.7f);
            m.SetTexture("_EmissionMap", null);
            m.SetColor("_EmissionColor", Color.black);
            m.DisableKeyword("_EMISSION");
        }

        // unit quad facing -Z with full 0..1 UVs
        public static Mesh PhotoQuad()
        {
            if (s_quad) return s_quad;
            s_quad = new Mesh { name = "vm_photo_quad" };
            s_quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            s_quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            s_quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            s_quad.triangles = new[] { 0, 3, 2, 0, 2, 1 };
            s_quad.RecalculateBounds();
            s_quad.RecalculateTangents();
            return s_quad;
        }

        /// <summary>
        /// Swaps the renderer's mesh for the shared quad. It then moves the renderer lift units
        /// along its own -Z, the side the quad faces, so the image sits that far out from whatever
        /// it is mounted on. Shadows are turned off for the image.
        /// </summary>
        public static void FixPhotoSurface(Renderer r, float lift)
        {
            if (!r) return;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf) mf.sharedMesh = PhotoQuad();
            r.transform.localPosition += r.transform.localRotation * new Vector3(0f, 0f, -lift);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        public static Sprite IconSprite(string name) { s_icons.TryGetValue(name, out Sprite s); return s; }

        /// <summary>
        /// Returns null when the bundle is not loaded or has no asset with that name.
        /// </summary>
        private static GameObject Model(string n) => s_bundle ? s_bundle.LoadAsset<GameObject>(n) : null;

        /// <summary>
        /// When the model is missing it logs an error and returns a bare GameObject with the child
        /// name instead of null. Colliders are stripped with DestroyImmediate, so only the
        /// colliders the Build* methods add remain, and then the materials are swapped.
        /// </summary>
        private static GameObject AddModel(Transform parent, string model, string childName)
        {
            GameObject src = Model(model);
            if (!src)
            {
                Plugin.Log.LogError("Model missing in bundle: " + model);
                return new GameObject(childName);
            }
            GameObject go = UnityEngine.Object.Instantiate(src, parent, false);
            go.name = childName;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            ApplyMaterials(go);
            return go;
        }

        /// <summary>
        /// Renders a 128 by 128 sprite of a throwaway clone placed at y -5000, away from the scene.
        /// A render exception is logged and yields null, and the clone is destroyed either way.
        /// </summary>
        private static Sprite Icon(GameObject src, Quaternion rot)
        {
            GameObject go = UnityEngine.Object.Instantiate(src);
            go.transform.position = new Vector3(0f, -5000f, 0f);
            go.SetActive(true);
            ApplyMaterials(go);
            Sprite icon = null;
            try
            {
                icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                { Rotation = rot, Width = 128, Height = 128 });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icon render failed: " + e.Message);
            }
            UnityEngine.Object.Destroy(go);
            return icon;
        }

        /// <summary>
        /// Runs once, after LoadBundle. The first candidate prefab with a mixer group wins. If none
        /// has one, s_sfx stays null and sounds use the default output.
        /// </summary>
        public static void Build()
        {
            FindBaseMaterials();
            // borrow the mixer group of a vanilla sound effect
            foreach (string n in new[] { "sfx_build_hammer_wood", "sfx_build_hammer_crystal", "sfx_pickable_pick" })
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(n);
                AudioSource src = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (src && src.outputAudioMixerGroup)
                {
                    s_sfx = src.outputAudioMixerGroup;
                    break;
                }
            }
            BuildMirror();
            BuildPhotoItem();
            BuildCauldron();
            // All three inner openings are 4:3, for example 0.4 by 0.3. The cost grows from 4 Wood
            // and 1 Resin to 8 FineWood and 3 Resin.
            BuildFrame(0, "frames", new Vector2(0.4f, 0.3f), "Wood", 4, "Resin", 1);
            BuildFrame(1, "framem", new Vector2(0.76f, 0.57f), "FineWood", 4, "Resin", 2);
            BuildFrame(2, "framel", new Vector2(1.4f, 1.05f), "FineWood", 8, "Resin", 3);
            Plugin.Log.LogInfo("Mirror of Memories prefabs registered.");
        }

        // rotation that turns the mirror's up axis onto the vanilla torch's
        // long axis, pointing toward its flame
        private static Quaternion TorchGrip()
        {
            // Looks for the torch's "attach" child and falls back to identity when it is absent.
            GameObject torch = PrefabManager.Cache.GetPrefab<GameObject>("Torch");
            Transform attach = torch ? torch.transform.Find("attach") : null;
            if (!attach)
            {
                Plugin.Log.LogWarning("Torch attach not found; mirror uses the config pose only.");
                return Quaternion.identity;
            }
            // Sentinels for the bounding box of every mesh under attach, expressed in attach's
            // local space.
            Vector3 min = Vector3.one * 1e9f;
            Vector3 max = -Vector3.one * 1e9f;
            foreach (MeshFilter mf in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                Bounds b = mf.sharedMesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    // The three low bits of k pick the sign of each axis, so k from 0 to 7 walks
                    // all eight corners of the mesh bounds.
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    // Goes from mesh space to world space and then into attach space, so scaled or
                    // rotated child transforms are included.
                    Vector3 p = attach.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            Vector3 size = max - min;
            // Picks the longest side of the box as the torch's long axis. Ties prefer x, then y.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Vector3 dir = Vector3.zero;
            dir[axis] = 1f;
            Light light = attach.GetComponentInChildren<Light>(true);
            // The flame end is where the Light sits. Without a light, the end farther from
            // attach's origin is used. For bounds y from -0.2 to 0.9 with no light, tip is 0.9,
            // dir is +Y and the rotation is identity.
            float tip = light
                ? attach.InverseTransformPoint(light.transform.position)[axis]
                : (Mathf.Abs(max[axis]) > Mathf.Abs(min[axis]) ? max[axis] : min[axis]);
            if (tip < 0f) dir = -dir;
            Plugin.Log.LogInfo("Torch in hand: bounds " + min.ToString("F2") + ".." + max.ToString("F2")
                               + ", grip axis " + dir + (light ? " (light found)" : ""));
            return Quaternion.FromToRotation(Vector3.up, dir);
        }

        // strip the cloned vanilla item down to an empty shell
        private static GameObject CloneItemBase(CustomItem ci)
        {
            GameObject go = ci.ItemPrefab;
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (Collider c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            return go;
        }

        /// <summary>
        /// Clones the Raspberry item as a base and then overwrites its shared data, so the mirror
        /// is held like a torch, stacks to one, has no durability and does nothing when used as
        /// food or to attack.
        /// </summary>
        private static void BuildMirror()
        {
            var cfg = new ItemConfig
            {
                Name = "$vm_mirror", Description = "$vm_mirror_desc", CraftingStation = "forge", MinStationLevel = 1
            };
            cfg.AddRequirement(new RequirementConfig("Bronze", 2));
            cfg.AddRequirement(new RequirementConfig("FineWood", 3));
            cfg.AddRequirement(new RequirementConfig("GreydwarfEye", 2));
            var item = new CustomItem(MirrorItem, "Raspberry", cfg);
            GameObject go = CloneItemBase(item);
            // The dropped model is turned 90 degrees about X so it lies flat, and the box collider
            // below is shaped to that flat pose.
            AddModel(go.transform, "mirror", "model").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(0.2f, 0.06f, 0.38f);
            col.center = new Vector3(0f, 0.03f, 0f);
            // The held model and HeldMirror live on a child named "attach", the same child name
            // TorchGrip reads on the vanilla torch.
            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            AddModel(attach.transform, "mirror", "handmodel");
            attach.AddComponent<HeldMirror>();

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$vm_mirror";
            shared.m_description = "$vm_mirror_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Torch;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.Torch;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_useDurability = false;
            // These values are reset because the cloned Raspberry data would otherwise carry over.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.None };
            shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            // A bundle icon is preferred, and a rendered icon is used only when the bundle has
            // none. If both fail, the cloned icons stay.
            Sprite icon = IconSprite("icon_mirror") ?? Icon(Model("mirror"), Quaternion.Euler(0f, 20f, -15f));
            if (icon) shared.m_icons = new[] { icon };
            // HandBase is computed here, once per Build, before the item is registered.
            HandBase = TorchGrip();
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Uses the same Raspberry shell as the mirror, with a thin 0.26 by 0.2 by 0.02 collider
        /// for the dropped photo and PhotoItemVisual for its look.
        /// </summary>
        private static void BuildPhotoItem()
        {
            var cfg = new ItemConfig { Name = "$vm_photo", Description = "$vm_photo_desc", Enabled = false };
            var item = new CustomItem(PhotoItem, "Raspberry", cfg);
            GameObject go = CloneItemBase(item);
            AddModel(go.transform, "photoitem", "model");
            go.AddComponent<BoxCollider>().size = new Vector3(0.26f, 0.2f, 0.02f);
            go.AddComponent<PhotoItemVisual>();

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$vm_photo";
            shared.m_description = "$vm_photo_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;
            Sprite icon = IconSprite("icon_photo") ?? Icon(Model("photoitem"), Quaternion.Euler(0f, 180f, 0f));
            if (icon) shared.m_icons = new[] { icon };
            ItemManager.Instance.AddItem(item);
        }

        // empty piece shell: the placeholder cube's renderer and collider go
        private static CustomPiece NewPiece(string name, PieceConfig cfg)
        {
            var piece = new CustomPiece(name, true, cfg);
            GameObject go = piece.PiecePrefab;
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<BoxCollider>());
            // The layer has to be set before any BoxCol call, because BoxCol copies it onto every
            // collider child.
            go.layer = LayerMask.NameToLayer("piece");
            return piece;
        }

        /// <summary>
        /// Places each collider on its own child, so a piece can have several boxes. The centre and
        /// size are in the parent's local space.
        /// </summary>
        private static void BoxCol(GameObject go, Vector3 c, Vector3 s)
        {
            var child = new GameObject("col") { layer = go.layer };
            child.transform.SetParent(go.transform, false);
            var box = child.AddComponent<BoxCollider>();
            box.center = c;
            box.size = s;
        }

        private static void BuildCauldron()
        {
            var cfg = new PieceConfig
            {
                Name = "$vm_cauldron", Description = "$vm_cauldron_desc", PieceTable = "Hammer",
                Category = PieceCategories.Crafting, CraftingStation = "piece_workbench"
            };
            cfg.AddRequirement(new RequirementConfig("Stone", 10, 0, true));
            cfg.AddRequirement(new RequirementConfig("Wood", 8, 0, true));
            cfg.AddRequirement(new RequirementConfig("Bronze", 2, 0, true));
            cfg.AddRequirement(new RequirementConfig("GreydwarfEye", 4, 0, true));
            CustomPiece piece = NewPiece(Cauldron, cfg);
            GameObject go = piece.PiecePrefab;
            AddModel(go.transform, "cauldron", "model");
            // Two boxes: one for the kettle body, and a tall 1.9 m slab set 0.6 m back along +Z.
            BoxCol(go, new Vector3(0f, 0.35f, 0f), new Vector3(0.95f, 0.7f, 0.95f));
            BoxCol(go, new Vector3(0f, 0.95f, 0.6f), new Vector3(0.85f, 1.9f, 0.25f));
            // The cauldron's own source reaches 14 m, farther than the 12 m default used for
            // PlayAt.
            Setup3D(go.AddComponent<AudioSource>(), 14f);
            go.AddComponent<VisionCauldron>();
            piece.Piece.m_icon = IconSprite("icon_cauldron")
                                 ?? Icon(Model("cauldron"), Quaternion.Euler(15f, 0f, 0f) * Quaternion.Euler(0f, 200f, 0f));
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// size must be 0, 1 or 2, because it indexes names, Frames and "sml". It also selects the
        /// rim and depth below.
        /// </summary>
        private static void BuildFrame(int size, string model, Vector2 inner, string mat1, int n1, string mat2, int n2)
        {
            string[] names = { "$vm_frame_s", "$vm_frame_m", "$vm_frame_l" };
            var cfg = new PieceConfig
            {
                Name = names[size], Description = "$vm_frame_desc", PieceTable = "Hammer",
                Category = PieceCategories.Furniture, CraftingStation = "piece_workbench"
            };
            cfg.AddRequirement(new RequirementConfig(mat1, n1, 0, true));
            cfg.AddRequirement(new RequirementConfig(mat2, n2, 0, true));
            CustomPiece piece = NewPiece(Frames[size], cfg);
            GameObject go = piece.PiecePrefab;
            AddModel(go.transform, model, "model");
            float rim = size == 0 ? 0.06f : size == 1 ? 0.08f : 0.11f;
            float depth = size == 0 ? 0.045f : size == 1 ? 0.055f : 0.07f;
            // For the medium frame, inner 0.76 by 0.57 plus a 0.08 rim on each side gives an outer
            // size of 0.92 by 0.73.
            Vector2 outer = inner + Vector2.one * 2f * rim;
            // Centring the collider at -depth/2 makes it span from the pivot back to -depth. For
            // the medium frame that is 0 to -0.055.
            BoxCol(go, new Vector3(0f, 0f, -depth / 2f), new Vector3(outer.x, outer.y, depth));
            // Frames can only be placed on walls, not on the floor or the ground.
            piece.Piece.m_notOnFloor = true;
            piece.Piece.m_groundPiece = false;
            PictureFrame frame = go.AddComponent<PictureFrame>();
            frame.Inner = inner;
            frame.Outer = outer;
            // Indexing the string gives one letter, so size 1 looks up "icon_frame_m".
            piece.Piece.m_icon = IconSprite("icon_frame_" + "sml"[size])
                                 ?? Icon(Model(model), Quaternion.Euler(0f, 180f, 0f));
            PieceManager.Instance.AddPiece(piece);
        }
    }
}

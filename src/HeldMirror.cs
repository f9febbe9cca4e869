/*
 * Runs on the carried mirror's object. Start places the hand model from the configured offset and
 * rotation, finds the renderer named Glass, and gives its mesh a planar UV copy. Update then
 * checks every half second for the last shot in the local player's equipped mirror and switches
 * the glass to a photo material showing it, cropped to the pane's aspect and with a slowly pulsing
 * emission. A PhotoStore Loaded event for the shown id clears m_shown, so the next check applies
 * the newly loaded texture.
 */
using UnityEngine;

namespace VolvaMirror
{
    // Sits on the carried mirror: applies the configured hand offset and rotation to the model,
    // and shows the owner's latest shot on the glass.
    public class HeldMirror : MonoBehaviour
    {
        private Transform m_model;
        private Renderer m_glass;
        private Material m_glassMat, m_photoMat;
        private Mesh m_uvMesh;
        /// <summary>
        /// Id currently shown on the glass; null makes the next check apply the shot again.
        /// </summary>
        private string m_shown;
        /// <summary>
        /// Width and height of the glass mesh's bounds; stays 1:1 when the mesh could not be
        /// remapped.
        /// </summary>
        private Vector2 m_glassAspect = new Vector2(1, 1);
        private float m_tick;
        private bool m_local;

        private void Start()
        {
            m_model = transform.Find("handmodel");
            if (m_model)
            {
                m_model.localPosition = Plugin.ParseVec(Plugin.HandOffset.Value);
                m_model.localRotation = Assets.HandBase * Quaternion.Euler(Plugin.ParseVec(Plugin.HandRotation.Value));
            }
            Renderer glass = null;
            // If several renderers are named Glass, the last one found is used.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r.name == "Glass") glass = r;
            m_glass = glass;
            var player = GetComponentInParent<Player>();
            // Only the local player's own mirror shows shots; other players' mirrors keep the
            // plain glass.
            m_local = player && player == Player.m_localPlayer;
            if (!m_glass) return;
            m_glassMat = m_glass.sharedMaterial;
            PlanarUVs();
            PhotoStore.Loaded += OnLoaded;
        }

        private void OnDestroy() { PhotoStore.Loaded -= OnLoaded; Destroy(m_uvMesh); Destroy(m_photoMat); }
        private void OnLoaded(string id) { if (id == m_shown) m_shown = null; }

        private void PlanarUVs()
        {
            var mf = m_glass.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) return;
            // Works on a copy so that the shared mesh asset is not changed; the copy is destroyed
            // in OnDestroy.
            var mesh = Object.Instantiate(mf.sharedMesh);
            var verts = mesh.vertices;
            var b = mesh.bounds;
            var uvs = new Vector2[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                uvs[i] = new Vector2((b.max.x - verts[i].x) / b.size.x, (verts[i].y - b.min.y) / b.size.y);
            mesh.uv = uvs;
            mf.sharedMesh = m_uvMesh = mesh;
            m_glassAspect = new Vector2(b.size.x, b.size.y);
        }

        private void Update()
        {
            if (!m_glass) return;
            m_tick -= Time.deltaTime;
            if (m_tick <= 0)
            {
                m_tick = 0.5f;
                string id = null; bool tall = false;
                if (m_local)
                {
                    var shots = Mirror.Shots(Mirror.Equipped(Player.m_localPlayer));
                    if (shots.Count > 0) { id = shots[shots.Count - 1].Id; tall = shots[shots.Count - 1].Tall; }
                }
                if (id != m_shown) ShowShot(id, tall);
            }
            if (m_photoMat && m_glass.sharedMaterial == m_photoMat)
            {
                // The emission pulses between 0.27 and 0.43.
                float g = 0.35f + 0.08f * Mathf.Sin(Time.time * 2.4f);
                m_photoMat.SetColor("_EmissionColor", new Color(g, g, g));
            }
        }

        private void ShowShot(string id, bool tall)
        {
            m_shown = id;
            var tex = id == null ? null : PhotoStore.Get(id);
            if (!tex)
            {
                m_glass.sharedMaterial = m_glassMat;
                if (id != null) m_shown = null;   // photo not cached yet; the next tick retries
                return;
            }
            // Created on first use and reused for every later shot.
            if (!m_photoMat)
            {
                m_photoMat = new Material(Assets.Mat("VM_Glass")) { name = "VM_GlassPhoto" };
                m_photoMat.SetFloat("_Metallic", 0.2f);
                m_photoMat.SetFloat("_Glossiness", 0.9f);       // polished silver, not matte metal
                m_photoMat.EnableKeyword("_EMISSION");
            }
            Assets.SetPhoto(m_photoMat, tex, 1f);
            // Centre-crop the photo to the pane's own aspect.
            float pane = m_glassAspect.x / m_glassAspect.y, img = (float)tex.width / tex.height;
            // Shrinks the sampled UV range on the longer side. For example, a 3:4 pane (0.75) and
            // an 800×600 photo (1.333) give a scale of (0.5625, 1) and an offset of (0.21875, 0),
            // which shows the middle 56% of the width.
            var ts = img > pane ? new Vector2(pane / img, 1f) : new Vector2(1f, img / pane);
            m_photoMat.mainTextureScale = ts;
            m_photoMat.mainTextureOffset = (Vector2.one - ts) * 0.5f;
            m_glass.sharedMaterial = m_photoMat;
        }
    }
}

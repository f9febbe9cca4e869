/*
 * Runs the cauldron piece that turns a picture held in a player's mirror into a picture item.
 * Develop charges the materials, takes the shot out of the mirror and broadcasts VM_Develop. Each
 * client's RPC_Develop then starts a twelve-second timeline that Update plays out with liquid
 * motion, sounds and the picture rising on the canvas. Only the payer's client hands out the item.
 * m_t is both the timeline clock and the busy flag.
 */
using UnityEngine;

namespace VolvaMirror
{
    public class VisionCauldron : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_nview;
        private Transform m_liquid;
        private Vector3 m_liquidPos;
        private Material m_liquidMat;
        private Renderer m_canvasPhoto;
        private Material m_photoMat;
        private AudioSource m_audio;

        /// <summary>
        /// Timeline marks in seconds of m_t. The item is given at 3.2; brew and canvas hold full
        /// strength until 11, then fade over the last second to 12, when the cauldron goes idle.
        /// </summary>
        private const float GiveAt = 3.2f;
        private const float HoldUntil = 11f;
        private const float End = 12f;
        /// <summary>
        /// Set by RPC_Develop and read by Update. m_by is the payer's player ID, which is compared
        /// with the local player's ID to decide who receives the item.
        /// </summary>
        private string m_id;
        private bool m_tall;
        private bool m_given;
        private long m_by;
        private float m_t = -1f;   // < 0: idle
        private float m_nextBubble;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_audio = GetComponent<AudioSource>();
            // Children are found by name, inactive ones included; if Liquid or CanvasPhoto is
            // absent, its field stays null and the later checks skip that effect.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Liquid") { m_liquid = t; }
                if (t.name == "CanvasPhoto") { m_canvasPhoto = t.GetComponent<Renderer>(); }
            }
            Assets.FixPhotoSurface(m_canvasPhoto, 0.005f);
            if (m_liquid)
            {
                m_liquidPos = m_liquid.localPosition;
                Renderer r = m_liquid.GetComponent<Renderer>();
                if (r)
                {
                    // A per-instance copy, so the emission colour set in Update changes only this
                    // cauldron; OnDestroy destroys it together with the photo material.
                    m_liquidMat = new Material(r.sharedMaterial);
                    r.sharedMaterial = m_liquidMat;
                }
            }
            if (m_canvasPhoto)
            {
                m_photoMat = Assets.NewPhotoMaterial();
                m_canvasPhoto.sharedMaterial = m_photoMat;
                m_canvasPhoto.enabled = false;
            }
            // The RPC is registered only on a valid network view. The lambda drops the sender
            // because RPC_Develop uses the by argument instead.
            if (m_nview && m_nview.IsValid())
            {
                m_nview.Register("VM_Develop", (long sender, string id, bool tall, long by) => RPC_Develop(id, tall, by));
            }
        }

        private void OnDestroy()
        {
            Destroy(m_liquidMat);
            Destroy(m_photoMat);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$vm_cauldron");
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            string t = "$vm_cauldron";
            if (m_t >= 0f) { t += "\n<color=#9FE8E0>$vm_developing</color>"; }
            else { t += "\n[<color=yellow><b>$KEY_Use</b></color>] $vm_develop_open"; }
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use and non-player users are refused. Every other case returns true, so the use
            // counts as handled, with a message explaining why nothing opened.
            if (hold || !(user is Player p)) { return false; }
            if (m_t >= 0f)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_busy");
                return true;
            }
            ItemDrop.ItemData mirror = Mirror.Any(p);
            if (mirror == null)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_need_mirror");
                return true;
            }
            if (Mirror.Shots(mirror).Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_mirror_empty");
                return true;
            }
            DevelopUI.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Busy { get { return m_t >= 0f; } }

        /// <summary>
        /// Turns a prefab name into the item's shared name, which the inventory counts and removes
        /// by; it falls back to the prefab string when ObjectDB or the prefab is missing.
        /// </summary>
        public static string ItemName(string prefab)
        {
            GameObject g = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return g ? g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefab;
        }

        public static int Have(Player p, string prefab)
        {
            return p.GetInventory().CountItems(ItemName(prefab));
        }

        /// <summary>Заплатить и запустить</summary>
        public bool Develop(Player p, ItemDrop.ItemData mirror, Shot shot)
        {
            if (Busy)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_busy");
                return false;
            }
            if (Have(p, "LeatherScraps") < 1 || Have(p, "Resin") < 1)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_need_materials");
                return false;
            }
            // Materials are taken only after both checks pass. Then the shot leaves the mirror and
            // EnsureOnServer runs before the broadcast, ahead of any client's PhotoStore.Get.
            p.GetInventory().RemoveItem(ItemName("LeatherScraps"), 1);
            p.GetInventory().RemoveItem(ItemName("Resin"), 1);
            Mirror.Remove(mirror, shot.Id);
            PhotoStore.EnsureOnServer(shot.Id);
            // Everybody includes the sender, so the payer's own client also runs RPC_Develop and
            // later gives the item.
            m_nview.InvokeRPC(ZNetView.Everybody, "VM_Develop", shot.Id, shot.Tall, p.GetPlayerID());
            return true;
        }

        /// <summary>Всякий видит, как видение поднимается</summary>
        private void RPC_Develop(string id, bool tall, long by)
        {
            // A develop that arrives mid-run is left alone: each payer's own client runs its own
            // develop first, so every payer still gets the picture that was paid for.
            if (m_t >= 0f) return;
            m_id = id;
            m_tall = tall;
            m_by = by;
            m_given = false;
            m_t = 0f;
            m_nextBubble = 0f;
            PhotoStore.Get(id);   // на всякой машине начинаем грузить
            if (m_canvasPhoto)
            {
                // Tall pictures get a 0.44 by 0.58 canvas, wide ones 0.6 by 0.45.
                m_canvasPhoto.transform.localScale = tall ? new Vector3(0.44f, 0.58f, 1f) : new Vector3(0.6f, 0.45f, 1f);
                m_canvasPhoto.enabled = false;
            }
            Play("vm_magic_4", 0.9f);
            Play("vm_dropLeather", 0.6f);
        }

        private void Update()
        {
            float now = Time.time;
            float brew = 0f;
            if (m_t >= 0f)
            {
                m_t += Time.deltaTime;
                // brew rises from 0 to 1 over the first 0.6 s, stays 1 until HoldUntil, then falls
                // to 0 by End; it is 0.5 at m_t = 0.3 and again at m_t = 11.5.
                brew = Mathf.Clamp01(m_t / 0.6f) * (m_t < HoldUntil ? 1f : Mathf.Clamp01(End - m_t));
                if (m_t < 2.8f && now > m_nextBubble)
                {
                    m_nextBubble = now + 0.35f;
                    Assets.PlayVanillaFx(new[] { "vfx_Potion_eitr_minor", "fx_Potion_frostresist", "fx_DvergerMage_Mistile_die" }, transform.position + Vector3.up * 0.62f);
                }
                if (m_canvasPhoto && m_t >= 1f)
                {
                    // From 1 s on, Get is called each frame, and the canvas is shown only once it
                    // returns a texture.
                    Texture2D tex = PhotoStore.Get(m_id);
                    if (tex)
                    {
                        m_canvasPhoto.enabled = true;
                        // The picture emerges with smoothing from 1 s to 2.8 s, then fades from
                        // HoldUntil to End; at m_t = 1.9, emerge is 0.5 and SetPhoto receives
                        // 0.54.
                        float emerge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((m_t - 1f) / 1.8f));
                        if (m_t > HoldUntil) { emerge = Mathf.Clamp01(End - m_t); }
                        Assets.SetPhoto(m_photoMat, tex, Mathf.Lerp(0.08f, 1f, emerge));
                    }
                }
                // Runs once per develop. Sound and effects play on every client, but only the
                // client whose local player ID equals m_by gives the item, using that client's
                // player name and day.
                if (!m_given && m_t >= GiveAt)
                {
                    m_given = true;
                    Play("vm_ice", 0.8f);
                    Assets.PlayVanillaFx(new[] { "fx_guardstone_permitted_add", "fx_guardstone_activate" }, m_canvasPhoto ? m_canvasPhoto.transform.position : transform.position);
                    Player lp = Player.m_localPlayer;
                    if (lp && lp.GetPlayerID() == m_by)
                    {
                        PhotoItems.Give(lp, new PhotoItems.Info { Id = m_id, Tall = m_tall, By = lp.GetPlayerName(), Day = EnvMan.instance ? EnvMan.instance.GetDay() : 0 }, transform.position);
                        lp.Message(MessageHud.MessageType.Center, "$vm_developed");
                    }
                }
                if (m_t >= End)
                {
                    m_t = -1f;
                    if (m_canvasPhoto) { m_canvasPhoto.enabled = false; }
                }
            }
            if (m_liquid)
            {
                // When idle, the liquid bobs 0.006 units and turns 8 degrees a second; at full
                // brew it sits 0.02 higher and turns up to 98 degrees a second.
                m_liquid.localPosition = m_liquidPos + Vector3.up * (Mathf.Sin(now * 1.3f) * 0.006f + brew * 0.02f);
                m_liquid.localRotation = Quaternion.Euler(0f, now * (8f + brew * 90f), 0f);
            }
            if (m_liquidMat)
            {
                // Idle glow swings between 0.5 and 1.0; at full brew it adds another 1.6 to 2.8,
                // flickering faster.
                float glow = 0.75f + 0.25f * Mathf.Sin(now * 1.7f) + brew * (2.2f + 0.6f * Mathf.Sin(now * 9f));
                m_liquidMat.SetColor("_EmissionColor", new Color(0.1f, 0.7f, 0.75f) * glow);
            }
        }

        private void Play(string clip, float vol)
        {
            AudioClip c = Assets.Sound(clip);
            if (c && m_audio) { m_audio.PlayOneShot(c, vol * Plugin.Volume.Value); }
        }
    }
}

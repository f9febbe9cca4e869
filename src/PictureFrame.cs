/*
 * A placed frame records which photo hangs in it in its ZDO, under hashes of the same key names
 * the photo item uses. Players change that record only through the VM_Set RPC, which the owner
 * applies. Every client polls the ZDO twice a second and calls Apply when the id or orientation
 * changes. Apply turns the frame, sizes the photo surface and asks PhotoStore for the texture,
 * forcing another try while it is missing. Taking a photo down gives it back as an item, hanging
 * one removes it from the bag, and DropPicture turns a hung photo into a dropped item.
 */
using UnityEngine;

namespace VolvaMirror
{
    /// <summary>Bildramen i världen. E hänger upp det första fotot i packningen, eller tar
    /// ner det som hänger där; med ett valt foto (1-8) hängs just det upp.</summary>
    public class PictureFrame : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Inner is the photo surface's width and height for a wide picture; Apply swaps the two
        /// for a tall one.
        /// </summary>
        public Vector2 Inner, Outer;

        static readonly int KId = "vm_photo".GetStableHashCode();
        static readonly int KTall = "vm_tall".GetStableHashCode();
        static readonly int KBy = "vm_by".GetStableHashCode();
        static readonly int KDay = "vm_day".GetStableHashCode();

        ZNetView m_nview; Transform m_visual; Renderer m_photo; Material m_mat;
        string m_shownId = "\u0001"; bool m_shownTall; float m_tick;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "FrameVisual") m_visual = t;
                if (t.name == "Photo") m_photo = t.GetComponent<Renderer>();
            }
            Assets.FixPhotoSurface(m_photo, .005f);
            if (m_photo)
            {
                m_mat = Assets.NewPhotoMaterial();
                m_photo.sharedMaterial = m_mat;
                Assets.SetPhoto(m_mat, null, 1f);
            }
            if (m_nview && m_nview.IsValid())
                m_nview.Register<string, bool, string, int>("VM_Set", RPC_Set);
            PhotoStore.Loaded += OnLoaded;
        }

        void OnDestroy() { PhotoStore.Loaded -= OnLoaded; Destroy(m_mat); }

        /// <summary>
        /// When the shown picture arrives, the reset makes the next poll apply its texture.
        /// </summary>
        void OnLoaded(string id) { if (id == m_shownId) m_shownId = "\u0001"; }

        void Update()
        {
            m_tick -= Time.deltaTime;
            if (m_tick > 0 || !m_nview || !m_nview.IsValid()) return;
            // The ZDO is polled every half second instead of every frame.
            m_tick = .5f;
            var z = m_nview.GetZDO();
            string id = z.GetString(KId, "");
            bool tall = z.GetBool(KTall, false);
            if (id != m_shownId || tall != m_shownTall) Apply(id, tall);
        }

        void Apply(string id, bool tall)
        {
            m_shownId = id; m_shownTall = tall;
            // A tall picture turns the whole frame visual 90° about z.
            if (m_visual) m_visual.localRotation = tall
                ? Quaternion.Euler(0, 0, 90)
                : Quaternion.identity;
            if (!m_photo) return;
            // For example, Inner (0.8, 0.6) gives a tall surface of 0.6 by 0.8.
            m_photo.transform.localScale = tall
                ? new Vector3(Inner.y, Inner.x, 1f)
                : new Vector3(Inner.x, Inner.y, 1f);
            // An empty id gives a null texture, which clears the frame.
            var t = string.IsNullOrEmpty(id) ? null : PhotoStore.Get(id);
            if (t) PhotoStore.EnsureOnServer(id);
            Assets.SetPhoto(m_mat, t, 1f);
            // Bilden har inte kommit än: nästa Update försöker igen.
            if (!t && !string.IsNullOrEmpty(id)) m_shownId = "\u0001";
        }

        void RPC_Set(long sender, string id, bool tall, string by, int day)
        {
            // Only the owner writes the ZDO; other clients see the change through polling.
            if (!m_nview.IsOwner()) return;
            // A hang that reaches a frame that is already taken drops the earlier picture
            // rather than losing it.
            if (!string.IsNullOrEmpty(id)) DropPicture();
            var z = m_nview.GetZDO();
            // Nulls become empty strings so the ZDO never holds a null.
            z.Set(KId, id ?? "");
            z.Set(KTall, tall);
            z.Set(KBy, by ?? "");
            z.Set(KDay, day);
        }

        /// <summary>Ramen är borta men fotot försvinner inte med den.</summary>
        public void DropPicture()
        {
            if (!m_nview || !m_nview.IsValid()) return;
            var z = m_nview.GetZDO();
            string id = z.GetString(KId, "");
            if (string.IsNullOrEmpty(id)) return;
            // The photo is dropped 0.3 units behind the frame's forward side, carrying all four
            // stored fields.
            ItemDrop.DropItem(PhotoItems.Make(new PhotoItems.Info
            {
                Id = id, Tall = z.GetBool(KTall, false),
                By = z.GetString(KBy, ""), Day = z.GetInt(KDay, 0) }),
                1, transform.position - transform.forward * .3f, Quaternion.identity);
            // Only the id is cleared; the other fields stay but count for nothing once the id is
            // empty.
            z.Set(KId, "");
        }

        public float GetHoverOffset() => 0f;
        public string GetHoverName() => Localization.instance.Localize(GetComponent<Piece>()?.m_name ?? "$vm_frame_m");
        public string GetHoverText()
        {
            if (!m_nview || !m_nview.IsValid()) return "";
            var z = m_nview.GetZDO();
            string t = GetComponent<Piece>()?.m_name ?? "";
            // Whether a photo hangs decides which actions the hover text offers.
            bool has = !string.IsNullOrEmpty(z.GetString(KId, ""));
            if (has)
            {
                t += "\n<color=#C8B88A>$vm_photo · $vm_by " + z.GetString(KBy, "") + " · $vm_day " + z.GetInt(KDay, 0) + "</color>";
                t += "\n[<color=yellow><b>$KEY_Use</b></color>] $vm_take_down";
            }
            else
            {
                t += "\n[<color=yellow><b>$KEY_Use</b></color>] $vm_hang_first";
                t += "\n[<color=yellow><b>1-8</b></color>] $vm_hang_chosen";
            }
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, non-players and frames without a valid ZNetView do nothing.
            if (hold || !(user is Player p) || !m_nview || !m_nview.IsValid()) return false;
            var z = m_nview.GetZDO();
            string cur = z.GetString(KId, "");

            if (!string.IsNullOrEmpty(cur))
            {
                PhotoItems.Give(p, new PhotoItems.Info
                {
                    Id = cur, Tall = z.GetBool(KTall, false),
                    By = z.GetString(KBy, ""), Day = z.GetInt(KDay, 0) }, transform.position);
                // Cleared through the RPC, because the owner holds the ZDO. The local id is
                // cleared at once too, as DropPicture does, so a second press before the owner's
                // clear arrives gives no second copy.
                m_nview.InvokeRPC("VM_Set", "", false, "", 0);
                z.Set(KId, "");
                Assets.PlayAt("vm_bookFlip2", transform.position, .6f, 12f);
                return true;
            }
            var it = PhotoItems.FirstInBag(p);
            // An empty bag still consumes the press, showing a message instead of trying other
            // interactions.
            if (it == null) { p.Message(MessageHud.MessageType.Center, "$vm_no_photo"); return true; }
            return Hang(p, it);
        }

        /// <summary>Hänger upp det valda fotot om ramen är tom.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Hangs a chosen photo only into an empty frame, judged from this client's copy of the
            // ZDO.
            if (!(user is Player p) || !PhotoItems.IsPhoto(item)) return false;
            if (!m_nview || !m_nview.IsValid()) return false;
            if (!string.IsNullOrEmpty(m_nview.GetZDO().GetString(KId, "")))
            { p.Message(MessageHud.MessageType.Center, "$vm_frame_taken"); return true; }
            return Hang(p, item);
        }

        bool Hang(Player p, ItemDrop.ItemData item)
        {
            var i = PhotoItems.Read(item);
            // The photo is pushed to the server before it leaves the bag, so other players can
            // fetch it when the frame shows it.
            PhotoStore.EnsureOnServer(i.Id);
            p.GetInventory().RemoveItem(item);
            // The owner's RPC_Set drops any photo already hanging before storing this one.
            m_nview.InvokeRPC("VM_Set", i.Id, i.Tall, i.By, i.Day);
            Assets.PlayAt("vm_bookPlace2", transform.position, .7f, 12f);
            Assets.PlayAt("vm_magic_1", transform.position, .35f, 12f);
            return true;
        }
    }
}

/*
 * Photos are inventory items whose picture id, orientation, photographer and day live as strings
 * in the item's custom data. Read and Make convert between that data and Info, and Give puts a new
 * item in the player's bag or drops it at their feet. Two Harmony postfixes swap the item icon for
 * a thumbnail and add the photo details to the tooltip. PhotoItemVisual sizes and textures the
 * surface of a photo lying on the ground, and redraws it when PhotoStore reports the picture has
 * arrived.
 */
using HarmonyLib;
using UnityEngine;

namespace VolvaMirror
{
    /// <summary>Fotografiet är ett föremål: det lever i packningen som det är, med sin
    /// bild, fotograf och dag i custom data. Placerar man ut en bildram är det bara en
    /// PLATS där det kan hängas upp — fotot flyttar hit och dit, och ligger kvar
    /// när ramen försvinner.</summary>
    public static class PhotoItems
    {
        /// <summary>
        /// These key strings are also hashed by PictureFrame for its ZDO fields, so a photo keeps
        /// the same fields when it moves between item and frame; the two sets of names must stay
        /// the same.
        /// </summary>
        const string KId = "vm_photo";
        const string KTall = "vm_tall";
        const string KBy = "vm_by";
        const string KDay = "vm_day";
        public struct Info { public string Id, By; public bool Tall; public int Day; }

        /// <summary>
        /// A photo is recognised by its drop prefab's name, not by its custom data; a null item or
        /// one with no prefab gives false.
        /// </summary>
        public static bool IsPhoto(ItemDrop.ItemData it) =>
            it != null && it.m_dropPrefab && it.m_dropPrefab.name == Assets.PhotoItem;

        public static Info Read(ItemDrop.ItemData it)
        {
            var d = it.m_customData;
            d.TryGetValue(KId, out string id); d.TryGetValue(KTall, out string t);
            d.TryGetValue(KBy, out string by); d.TryGetValue(KDay, out string day);
            // Missing keys become empty strings. Tall is true only for exactly "1". Day falls back
            // to 0 when absent or unparseable, so "12" gives 12 and "x" gives 0.
            return new Info { Id = id ?? "", Tall = t == "1", By = by ?? "", Day = int.TryParse(day, out int n) ? n : 0 };
        }

        public static ItemDrop.ItemData Make(Info i)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(Assets.PhotoItem);
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // The drop prefab is set so that IsPhoto recognises the new item, and the stack is
            // always one.
            it.m_dropPrefab = prefab; it.m_stack = 1;
            it.m_customData[KId] = i.Id;
            it.m_customData[KTall] = i.Tall ? "1" : "0";
            it.m_customData[KBy] = i.By ?? ""; it.m_customData[KDay] = i.Day.ToString();
            return it;
        }

        public static void Give(Player p, Info i, Vector3 pos)
        {
            var it = Make(i);
            // When the bag has no room, the photo is dropped half a unit above pos and the player
            // is told, so it is never lost.
            if (!p.GetInventory().AddItem(it))
            {
                ItemDrop.DropItem(it, 1, pos + Vector3.up * .5f, Quaternion.identity);
                p.Message(MessageHud.MessageType.Center, "$vm_dropped_full");
            }
        }

        public static ItemDrop.ItemData FirstInBag(Player p)
        {
            // Returns the first photo in inventory order, or null if the bag holds none.
            foreach (var it in p.GetInventory().GetAllItems()) if (IsPhoto(it)) return it;
            return null;
        }

        /// <summary>Fotots ikon är en kvadratisk miniatyr av själva bilden, när den finns.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        static class Icon
        {
            static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                // Non-photos keep their normal icon; a photo also keeps it until its thumbnail can
                // be built.
                if (!IsPhoto(__instance)) return;
                var s = PhotoStore.Thumb(Read(__instance).Id);
                if (s) __result = s;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        static class Tooltip
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                // A missing photographer is shown as "?" and the orientation as a localised tall
                // or wide word.
                if (!IsPhoto(item)) return;
                var i = Read(item);
                __result += Localization.instance.Localize("\n\n$vm_by "
                    + (string.IsNullOrEmpty(i.By) ? "?" : i.By) + " · $vm_day " + i.Day
                    + " · " + (i.Tall ? "$vm_tall" : "$vm_wide"));
            }
        }
    }

    /// <summary>På det markbundna fotografiet: hämtar bilden och sätter den på ytan i rätt
    /// mått.</summary>
    public class PhotoItemVisual : MonoBehaviour
    {
        Renderer m_r; Material m_mat; string m_id; bool m_tall;

        void Start()
        {
            var drop = GetComponent<ItemDrop>();
            // The last child renderer named "Photo" wins; without it, or without an ItemDrop, the
            // visual stays untouched.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) if (r.name == "Photo") m_r = r;
            if (!drop || !m_r) return;
            Assets.FixPhotoSurface(m_r, .003f);

            var info = PhotoItems.Read(drop.m_itemData);
            m_id = info.Id; m_tall = info.Tall;
            // Each ground item gets its own material, destroyed again in OnDestroy.
            m_r.sharedMaterial = m_mat = Assets.NewPhotoMaterial();
            // Tall photos use a narrow portrait surface, 0.135 by 0.18; wide ones use 0.23 by
            // 0.17.
            m_r.transform.localScale = m_tall
                ? new Vector3(.135f, .18f, 1f)
                : new Vector3(.23f, .17f, 1f);
            Show();
            // If Show found no texture yet, OnLoaded calls it again once the matching picture
            // arrives.
            PhotoStore.Loaded += OnLoaded;
        }

        void OnDestroy() { PhotoStore.Loaded -= OnLoaded; Destroy(m_mat); }

        void OnLoaded(string id) { if (id == m_id) Show(); }

        void Show()
        {
            var t = PhotoStore.Get(m_id);
            if (!t || !m_r) return;
            // The upload from the local cache happens only once a texture exists; PhotoStore
            // pushes each id at most once per session.
            PhotoStore.EnsureOnServer(m_id);
            Assets.SetPhoto(m_r.sharedMaterial, t, 1f);
        }
    }
}

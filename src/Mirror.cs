/*
 * Finds the mirror item in a player's inventory and keeps its list of captured shots in the item's
 * customData as one delimited string. Shots parses that string and SetShots writes it back, so Add
 * and Remove read, change and rewrite the whole list on every call. Harmony patches cancel
 * attacks, clear block input while a mirror is equipped, and add a shot count to the mirror's
 * tooltip.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace VolvaMirror
{
    /// <summary>
    /// The Volva's Mirror is an inventory item recognised by its drop prefab. While the player
    /// has it equipped, attack and block are suppressed.
    ///
    /// The captured shots live in the mirror's own customData, so they are saved with the item.
    /// </summary>
    public static class Mirror
    {
        public const int Capacity = 6;
        /// <summary>
        /// The stored value has the form "id:P;id:L". P marks a tall shot, and any other flag is
        /// read back as not tall.
        /// </summary>
        private const string KShots = "vm_shots";

        public static bool IsMirror(ItemDrop.ItemData it) =>
            it != null && it.m_dropPrefab && it.m_dropPrefab.name == Assets.MirrorItem;

        public static ItemDrop.ItemData Equipped(Player p)
        {
            if (!p) return null;
            ItemDrop.ItemData found = null;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_equipped && IsMirror(it)) { found = it; break; }
            return found;
        }

        /// <summary>
        /// Prefers an equipped mirror. Otherwise it returns the first mirror in inventory order, or
        /// null if there is none.
        /// </summary>
        public static ItemDrop.ItemData Any(Player p)
        {
            ItemDrop.ItemData hit = Equipped(p);
            // Returning here when the player is missing means GetInventory is never called on a
            // null player.
            if (hit != null || !p) return hit;
            foreach (var it in p.GetInventory().GetAllItems())
                if (IsMirror(it)) return it;
            return null;
        }

        public static List<Shot> Shots(ItemDrop.ItemData mirror)
        {
            var list = new List<Shot>();
            string raw;
            if (mirror == null || !mirror.m_customData.TryGetValue(KShots, out raw) ||
                string.IsNullOrEmpty(raw)) return list;

            foreach (var part in raw.Split(new char[]{';'}, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(new char[]{':'}, System.StringSplitOptions.None);
                // Entries that are not exactly one id and one flag, or whose id is not 16
                // characters long, are skipped without error. For example, "abc:P" is dropped.
                if (kv.Length != 2 || kv[0].Length != 16) continue;
                list.Add(new Shot { Id = kv[0], Tall = kv[1] == "P" });
            }
            return list;
        }

        /// <summary>
        /// Replaces the stored string. An empty list stores an empty string, which Shots reads back
        /// as no shots. Ids must not contain ':' or ';', since Shots splits on both.
        /// </summary>
        public static void SetShots(ItemDrop.ItemData mirror, List<Shot> shots)
        {
            var parts = new List<string>();
            foreach (var s in shots) parts.Add(s.Id + ":" + (s.Tall ? "P" : "L"));
            mirror.m_customData[KShots] = string.Join(";", parts);
        }

        /// <summary>
        /// The list can grow past Capacity and can keep duplicate ids unless the caller checks
        /// first.
        /// </summary>
        public static void Add(ItemDrop.ItemData mirror, Shot shot)
        {
            var list = Shots(mirror);
            list.Add(shot);
            SetShots(mirror, list);
        }

        public static void Remove(ItemDrop.ItemData mirror, string id)
        {
            var list = Shots(mirror);
            // Removes every shot with a matching id, so all duplicates of that id go at once.
            list.RemoveAll(s => s.Id == id);
            SetShots(mirror, list);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class NoAttack
        {
            /// <summary>
            /// Returning false skips the original StartAttack, and __result = false reports that no
            /// attack started. Non-players and players without an equipped mirror run the original
            /// normally.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                var p = __instance as Player;
                if (p == null || Equipped(p) == null) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class NoBlock
        {
            /// <summary>
            /// Runs before SetControls uses the inputs. Only the local player's block flags are
            /// cleared, and other players pass through unchanged.
            /// </summary>
            private static void Prefix(Player __instance, ref bool block, ref bool blockHold)
            {
                if (__instance == Player.m_localPlayer && Equipped(__instance) != null)
                {
                    block = false;
                    blockHold = false;
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new System.Type[] {
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
            })]
        private static class Tooltip
        {
            // Adds a line such as "3/6" and a coloured controls hint after the normal tooltip
            // text. Localize resolves the $ tokens.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!Mirror.IsMirror(item)) return;
                __result += Localization.instance.Localize(
                    "\n\n$vm_mirror_count " + Mirror.Shots(item).Count + "/" + Mirror.Capacity +
                    "\n<color=#9FE8E0>$vm_mirror_controls</color>");
            }
        }
    }
}

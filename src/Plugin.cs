/*
 * Sets up the mod when the plugin loads. It binds the settings and loads the asset bundle; only if
 * that succeeds does it register texts, start the photo store, wait for the game's prefabs to
 * build its own, add the mirror view component and apply the Harmony patches. The static Instance,
 * Log and config entries can be read without a plugin reference. Texts supplies the English and
 * Russian strings behind the $vm_ tokens.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VolvaMirror
{
    /// <summary>
    /// Jotunn requires every peer to have this mod, with version strictness at minor level, so the
    /// major and minor parts of ModVersion must match between client and server.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string ModGuid = "halvard.mirrorofmemories";
        public const string ModName = "Mirror of Memories";
        public const string ModVersion = "0.2.5";

        /// <summary>
        /// Static so they can be reached without a plugin reference; they stay null until Awake
        /// runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// The two Hand settings are stored as comma-separated text; ParseVec turns such text into
        /// a Vector3.
        /// </summary>
        internal static ConfigEntry<KeyCode> TurnKey;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> Painterly;
        internal static ConfigEntry<int> JpgQuality;
        internal static ConfigEntry<string> HandOffset;
        internal static ConfigEntry<string> HandRotation;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Each Bind returns the value already stored in the config file, or the default given
            // here when the entry is new.
            TurnKey = Config.Bind("Mirror", "Turn key", KeyCode.Z, "While looking into the mirror: switch between a wide and a tall picture.");
            Volume = Config.Bind("Mirror", "Volume", 0.8f, "Volume of the mod's sounds (0..1).");
            Painterly = Config.Bind("Pictures", "Painterly look", true, "Developed pictures look painted (soft strokes, canvas, vignette). Off: plain photo.");
            JpgQuality = Config.Bind("Pictures", "Quality", 88, "JPG quality of stored pictures (50..100). Higher looks better but is sent over the network.");
            HandOffset = Config.Bind("Hand", "Offset", "0,0,0", "Position of the mirror in the hand (x,y,z metres).");
            HandRotation = Config.Bind("Hand", "Rotation", "0,0,0", "Rotation of the mirror in the hand (x,y,z degrees).");

            // The bundle is looked for next to the plugin DLL. If loading fails, Awake stops here,
            // so no texts, prefab hook, component or patches are set up and only the config
            // entries exist.
            if (!Assets.LoadBundle(Path.GetDirectoryName(Info.Location)))
            {
                return;
            }
            Texts.Register();
            PhotoStore.Init();
            // Prefabs are built later because vanilla prefabs are not available yet during Awake;
            // the handler removes itself on its first call.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            gameObject.AddComponent<MirrorView>();
            // PatchAll scans the whole assembly for Harmony patch classes and applies them under
            // this mod's GUID.
            new Harmony(ModGuid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means the build runs once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // A failure is logged rather than rethrown, so the exception stays out of the event's
            // caller.
            try
            {
                Assets.Build();
            }
            catch (Exception e)
            {
                Log.LogError("Building prefabs failed: " + e);
            }
        }

        /// <summary>
        /// Reads up to three comma-separated floats in invariant culture, and any missing or
        /// unreadable part becomes 0. For example " 1.5, 2 " gives (1.5, 2, 0), "a,1,2" gives (0,
        /// 1, 2) and null gives Vector3.zero. A decimal comma such as "1,5" is split into two
        /// parts, giving (1, 5, 0), and parts after the third are ignored.
        /// </summary>
        internal static Vector3 ParseVec(string s)
        {
            string[] p = (s ?? "").Split(',');
            float F(int i) { return i < p.Length && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f; }
            return new Vector3(F(0), F(1), F(2));
        }
    }

    public static class Texts
    {
        public static void Register()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so a variable is needed rather than a
            // literal; it is reassigned before the Russian table.
            string language = "English";

            // Keys are used with a $ prefix, as VisionCauldron does with $vm_busy and
            // $vm_developing. The vm_need_materials text states the cost that
            // VisionCauldron.Develop charges, one LeatherScraps and one Resin, so that text and
            // that code must change together.
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "vm_mirror", "Mirror of Memories" },
                { "vm_mirror_desc", "A hand mirror of polished bronze in a carved frame, with a raven that keeps what it has seen. Whatever it reflects can be frozen into a vision and later developed in the Cauldron of Visions." },
                { "vm_mirror_count", "Visions in the mirror:" },
                { "vm_mirror_controls", "Right mouse: look into the mirror" },
                { "vm_mirror_full", "The mirror holds no more visions. Develop them in the Cauldron of Visions." },
                { "vm_mirror_empty", "There are no frozen visions in your mirror." },
                { "vm_need_mirror", "You need a Mirror of Memories with frozen visions." },
                { "vm_selfie", "The mirror faces you" },
                { "vm_hint_snap", "LMB freeze" },
                { "vm_hint_zoom", "Wheel zoom" },
                { "vm_hint_selfie", "MMB turn the mirror to you" },
                { "vm_hint_turn", "wide / tall" },
                { "vm_hint_close", "RMB lower the mirror" },

                { "vm_cauldron", "Cauldron of Visions" },
                { "vm_cauldron_desc", "A bronze bowl of glowing brew before a canvas. Pour a frozen vision from your mirror into it and it rises onto the canvas as a painting." },
                { "vm_develop_open", "Develop a vision" },
                { "vm_developing", "A vision is rising..." },
                { "vm_busy", "The cauldron is still at work" },
                { "vm_choose", "Choose a vision frozen in your mirror" },
                { "vm_cost", "Price" },
                { "vm_develop", "Develop" },
                { "vm_erase", "Let it fade" },
                { "vm_erase_sure", "Really fade it?" },
                { "vm_close", "Close" },
                { "vm_need_materials", "You need 1 leather scrap and 1 resin" },
                { "vm_developed", "The vision has taken shape" },
                { "vm_dropped_full", "Your bag is full: the picture lies on the ground" },

                { "vm_photo", "Frozen vision" },
                { "vm_photo_desc", "A moment caught by the Mirror of Memories, painted onto canvas. Hang it in a carved frame on a wall." },
                { "vm_by", "by" },
                { "vm_day", "day" },
                { "vm_tall", "tall" },
                { "vm_wide", "wide" },

                { "vm_frame_s", "Small carved frame" },
                { "vm_frame_m", "Carved frame" },
                { "vm_frame_l", "Great carved frame" },
                { "vm_frame_desc", "A carved wooden frame for a frozen vision. Hangs on walls; turns upright for tall pictures." },
                { "vm_take_down", "Take the picture down" },
                { "vm_hang_first", "Hang a picture from your bag" },
                { "vm_hang_chosen", "Hang the chosen picture" },
                { "vm_no_photo", "You have no frozen visions to hang" },
                { "vm_frame_taken", "Take the picture down first" }
            });

            // The Russian table has the same key set as the English one, each with a Russian text.
            language = "Russian";
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "vm_mirror", "Зеркало памяти" },
                { "vm_mirror_desc", "Ручное зеркало из полированной бронзы в резной оправе, с вороном, который хранит увиденное. Всё, что оно отражает, можно заморозить в видение и потом проявить в Котле видений." },
                { "vm_mirror_count", "Видений в зеркале:" },
                { "vm_mirror_controls", "ПКМ: посмотреть в зеркало" },
                { "vm_mirror_full", "Зеркало больше не вмещает видений. Проявите их в Котле видений." },
                { "vm_mirror_empty", "В вашем зеркале нет застывших видений." },
                { "vm_need_mirror", "Нужно Зеркало памяти с застывшими видениями." },
                { "vm_selfie", "Зеркало повёрнуто к вам" },
                { "vm_hint_snap", "ЛКМ заморозить" },
                { "vm_hint_zoom", "Колесо приблизить" },
                { "vm_hint_selfie", "СКМ повернуть к себе" },
                { "vm_hint_turn", "шире / выше" },
                { "vm_hint_close", "ПКМ опустить зеркало" },

                { "vm_cauldron", "Котёл видений" },
                { "vm_cauldron_desc", "Бронзовая чаша со светящимся варевом перед холстом. Перелейте в неё застывшее видение из зеркала, и оно поднимется на холст картиной." },
                { "vm_develop_open", "Проявить видение" },
                { "vm_developing", "Видение поднимается..." },
                { "vm_busy", "Котёл ещё работает" },
                { "vm_choose", "Выберите видение, застывшее в вашем зеркале" },
                { "vm_cost", "Цена" },
                { "vm_develop", "Проявить" },
                { "vm_erase", "Развеять" },
                { "vm_erase_sure", "Точно развеять?" },
                { "vm_close", "Закрыть" },
                { "vm_need_materials", "Нужны 1 обрезок кожи и 1 смола" },
                { "vm_developed", "Видение обрело форму" },
                { "vm_dropped_full", "Сумка полна: картина лежит на земле" },

                { "vm_photo", "Застывшее видение" },
                { "vm_photo_desc", "Мгновение, пойманное Зеркалом памяти и написанное на холсте. Повесьте его на стену в резной рамке." },
                { "vm_by", "автор:" },
                { "vm_day", "день" },
                { "vm_tall", "вертикальное" },
                { "vm_wide", "горизонтальное" },

                { "vm_frame_s", "Малая резная рамка" },
                { "vm_frame_m", "Резная рамка" },
                { "vm_frame_l", "Большая резная рамка" },
                { "vm_frame_desc", "Резная деревянная рамка для застывшего видения. Вешается на стену, для вертикальных картин встаёт стоймя." },
                { "vm_take_down", "Снять картину" },
                { "vm_hang_first", "Повесить картину из сумки" },
                { "vm_hang_chosen", "Повесить выбранную картину" },
                { "vm_no_photo", "У вас нет застывших видений" },
                { "vm_frame_taken", "Сначала снимите картину" }
            });
        }
    }
}

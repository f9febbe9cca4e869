// Stand-in for the Jotunn modding library, written for this project from what src/ calls: custom
// items and pieces cloned into the game's registries, texts fed to the game's Localization, RPCs
// over ZRoutedRpc, plain GUI objects, the vanilla-prefabs event and a blank icon renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }

    public static class Logger
    {
        public static void LogInfo(object data) => System.Console.WriteLine("[Info   :Jotunn] " + data);
        public static void LogWarning(object data) => System.Console.WriteLine("[Warning:Jotunn] " + data);
        public static void LogError(object data) => System.Console.WriteLine("[Error  :Jotunn] " + data);
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The plug-in imports this namespace; nothing in it is called.</summary>
    public static class GameObjectExtensions { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>The plug-in names it in a using alias; nothing in it is called.</summary>
    public static class CraftingTableConfig { }

    public static class PieceCategories
    {
        public const string Crafting = "Crafting";
        public const string Furniture = "Furniture";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        internal Piece.Requirement Resolve()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Item);
            return new Piece.Requirement { m_resItem = prefab ? prefab.GetComponent<ItemDrop>() : null, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
        internal static Piece.Requirement[] ResolveAll(List<RequirementConfig> list) => list.ConvertAll(r => r.Resolve()).ToArray();
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1;
        public bool Enabled = true;
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        /// <summary>Clones the named vanilla item into a new inactive prefab.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            // The config's name and description are not applied to the item here, where Jotunn
            // sets them on the item's shared data.
            GameObject vanilla = Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(vanilla, Engine.PrefabRoot, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Config = config;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        /// <summary>An empty inactive piece prefab: a placeholder cube's renderer, filter and collider, Piece and ZNetView.</summary>
        public CustomPiece(string name, bool addZNetView, PieceConfig config)
        {
            PiecePrefab = new GameObject(name);
            PiecePrefab.transform.SetParent(Engine.PrefabRoot, false);
            if (addZNetView) PiecePrefab.AddComponent<ZNetView>();
            PiecePrefab.AddComponent<MeshFilter>();
            PiecePrefab.AddComponent<MeshRenderer>();
            PiecePrefab.AddComponent<BoxCollider>();
            Piece = PiecePrefab.AddComponent<Piece>();
            Config = config;
        }
    }

    public class CustomLocalization
    {
        /// <summary>Feeds the texts of one language to the game's Localization.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            foreach (var w in words) Localization.instance.AddWord(language, w.Key, w.Value);
        }
    }

    public class CustomRPC
    {
        public string Name { get; }
        private readonly Managers.NetworkManager.CoroutineHandler m_server, m_client;

        internal CustomRPC(string name, Managers.NetworkManager.CoroutineHandler server, Managers.NetworkManager.CoroutineHandler client)
        {
            Name = name;
            m_server = server;
            m_client = client;
        }

        internal void Register(ZRoutedRpc rpc) => rpc.Register<ZPackage>(Name, Receive);

        /// <summary>The server handler on the server (this game), the client handler elsewhere.</summary>
        private void Receive(long sender, ZPackage pkg)
        {
            // The whole routine runs at once inside this call, so its yields do not wait, unlike
            // Jotunn, which runs the handler as a coroutine over frames.
            IEnumerator routine = ZNet.instance && ZNet.instance.IsServer() ? m_server(sender, pkg) : m_client(sender, pkg);
            while (routine != null && routine.MoveNext()) { }
        }

        public void SendPackage(long target, ZPackage pkg) => ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, pkg);

        public void SendPackage(List<ZNetPeer> peers, ZPackage pkg)
        {
            foreach (ZNetPeer p in peers) SendPackage(p.m_uid, pkg);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised by the host once its world is ready.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>A vanilla prefab by name, from the game's item and prefab registries.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // Only the item and prefab registries are searched, where Jotunn's cache looks
                // through all loaded assets of the type.
                GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (!go && ZNetScene.instance) go = ZNetScene.instance.GetPrefab(name);
                if (!go) return null;
                return typeof(T) == typeof(GameObject) ? go as T : go.GetComponent<T>();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Registers the item with the game, and its recipe when enabled.</summary>
        public bool AddItem(CustomItem item)
        {
            // Registers at once and needs ObjectDB and ZNetScene to exist. Jotunn instead holds
            // custom items and adds them whenever the game's registries load, and it refuses
            // duplicates with false, where this always returns true.
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            if (item.Config.Enabled)
                ObjectDB.instance.m_recipes.Add(new Recipe
                {
                    name = "Recipe_" + item.ItemPrefab.name, m_item = item.ItemDrop,
                    m_craftingStation = Station(item.Config.CraftingStation), m_minStationLevel = item.Config.MinStationLevel,
                    m_resources = RequirementConfig.ResolveAll(item.Config.Requirements)
                });
            return true;
        }

        internal static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = ZNetScene.instance.GetPrefab(name);
            return go ? go.GetComponent<CraftingStation>() : null;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Registers the piece with the game and adds it to its piece table.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            Piece p = piece.Piece;
            p.m_name = piece.Config.Name;
            p.m_description = piece.Config.Description;
            // On a category name it does not know, TryParse leaves Misc, the enum's first value,
            // where Jotunn creates a custom category.
            Enum.TryParse(piece.Config.Category, out p.m_category);
            p.m_craftingStation = ItemManager.Station(piece.Config.CraftingStation);
            p.m_resources = RequirementConfig.ResolveAll(piece.Config.Requirements);
            ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab);
            GameObject table = PrefabManager.Cache.GetPrefab<GameObject>(piece.Config.PieceTable);
            if (table) table.GetComponent<PieceTable>().m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class NetworkManager
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            // An RPC added before ZRoutedRpc exists is never registered here, while Jotunn
            // registers its RPCs when the routed RPC system starts.
            if (ZRoutedRpc.instance != null) rpc.Register(ZRoutedRpc.instance);
            return rpc;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128, Height = 128;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>No renderer here: a blank sprite of the asked size.</summary>
        public Sprite Render(RenderRequest request)
        {
            var tex = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false) { name = "icon_" + request.Target.name };
            Sprite s = Sprite.Create(tex, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            s.name = tex.name;
            return s;
        }
    }

    /// <summary>Plain UI objects under the CustomGUIFront layer.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; set; }
        public static bool IsInputBlocked { get; private set; }
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Font NorseBold { get; } = new Font { name = "Norse-Bold" };

        public static void BlockInput(bool block) => IsInputBlocked = block;

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.anchoredPosition = position;
            r.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            // A flat brown image stands in for the game's wood sprite, and the draggable argument
            // is ignored here.
            GameObject go = Element("WoodPanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>().color = new Color(0.45f, 0.3f, 0.18f);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            // The addContentSizeFitter argument is ignored here.
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            Image bg = go.AddComponent<Image>();
            go.AddComponent<Button>().targetGraphic = bg;
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, Instance.AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }
    }
}

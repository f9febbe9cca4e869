// The game stand-in's world: the vanilla prefabs and objects that the plug-in asks for, a local
// player, camera, HUD and GUI layer; it loads the plug-ins beside it as the mod loader does and
// runs the host's typed commands (see shared/DESIGN.md). Tests drive the same class in-process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>Effect prefabs announce themselves when spawned and go away after a second.</summary>
    public class Effect : MonoBehaviour
    {
        private void Awake()
        {
            System.Console.WriteLine("[fx] " + name.Replace("(Clone)", ""));
            Destroy(gameObject, 1f);
        }
    }

    public class World
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public Player Player { get; private set; }
        public List<BaseUnityPlugin> Plugins { get; private set; }

        /// <summary>Builds the world in the current directory and loads the plug-ins from pluginDir.</summary>
        public World(string pluginDir)
        {
            var game = new GameObject("_game");
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<EnvMan>();
            game.AddComponent<Chat>();
            game.AddComponent<InventoryGui>();
            new ZRoutedRpc();
            VanillaTexts();
            VanillaPrefabs();

            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);

            var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            Player = body.AddComponent<Player>();
            var model = new GameObject("body");
            model.transform.SetParent(body.transform, false);
            model.AddComponent<MeshFilter>();
            model.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "PlayerSkin" };
            var eye = new GameObject("eye");
            eye.transform.SetParent(body.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Player.m_eye = eye.transform;
            var hand = new GameObject("RightHand");
            hand.transform.SetParent(body.transform, false);
            hand.transform.localPosition = new Vector3(0.3f, 1.1f, 0.25f);
            Player.m_rightHand = hand.transform;

            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            new GameObject("Hud").AddComponent<Hud>();
            var front = new GameObject("CustomGUIFront");
            front.AddComponent<Canvas>();
            GUIManager.CustomGUIFront = front;

            Plugins = PluginLoader.LoadFrom(pluginDir);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Engine.Frame();
        }

        private static void VanillaTexts()
        {
            var en = new Dictionary<string, string>
            {
                ["KEY_Use"] = "E", ["item_leatherscraps"] = "Leather scraps", ["item_resin"] = "Resin", ["item_bronze"] = "Bronze",
                ["item_finewood"] = "Fine wood", ["item_greydwarfeye"] = "Greydwarf eye", ["item_wood"] = "Wood", ["item_stone"] = "Stone",
                ["item_raspberries"] = "Raspberries", ["item_torch"] = "Torch", ["item_hammer"] = "Hammer", ["item_weight"] = "Weight",
                ["piece_forge"] = "Forge", ["piece_workbench"] = "Workbench"
            };
            var ru = new Dictionary<string, string>
            {
                ["KEY_Use"] = "E", ["item_leatherscraps"] = "Обрезки кожи", ["item_resin"] = "Смола", ["item_bronze"] = "Бронза",
                ["item_finewood"] = "Мелкая древесина", ["item_greydwarfeye"] = "Глаз серого карлика", ["item_wood"] = "Древесина",
                ["item_stone"] = "Камень", ["item_raspberries"] = "Малина", ["item_torch"] = "Факел", ["item_hammer"] = "Молот",
                ["item_weight"] = "Вес", ["piece_forge"] = "Кузница", ["piece_workbench"] = "Верстак"
            };
            foreach (var w in en) Localization.instance.AddWord("English", w.Key, w.Value);
            foreach (var w in ru) Localization.instance.AddWord("Russian", w.Key, w.Value);
        }

        private static GameObject Prefab(string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(Engine.PrefabRoot, false);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        private static Material Mat(string name, string shader)
        {
            var m = new Material(Shader.Find(shader)) { name = name };
            m.SetTexture("_MainTex", new Texture2D(4, 4) { name = name + "_d" });
            return m;
        }

        private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack)
        {
            GameObject go = Prefab(name, LayerMask.NameToLayer("item"));
            go.AddComponent<ZNetView>();
            // As in the game, the item's visual is a child of the prefab.
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            model.AddComponent<MeshRenderer>().sharedMaterial = Mat(name + "_mat", "Custom/Item");
            go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            var drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "$" + token;
            s.m_description = "$" + token + "_description";
            s.m_itemType = type;
            s.m_maxStackSize = stack;
            s.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name + "_icon" }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            s.m_icons[0].name = name + "_icon";
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        private static void VanillaPrefabs()
        {
            Item("Raspberry", "item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50).GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 7f;
            GameObject torch = Item("Torch", "item_torch", ItemDrop.ItemData.ItemType.Torch, 1);
            var attach = new GameObject("attach");
            attach.transform.SetParent(torch.transform, false);
            var stick = new GameObject("torch_stick");
            stick.transform.SetParent(attach.transform, false);
            stick.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var mesh = new Mesh { name = "torch_stick", vertices = new[] { new Vector3(-0.03f, -0.03f, -0.4f), new Vector3(0.03f, 0.03f, 0.35f) } };
            mesh.RecalculateBounds();
            stick.AddComponent<MeshFilter>().sharedMesh = mesh;
            stick.AddComponent<MeshRenderer>().sharedMaterial = Mat("torch_mat", "Custom/Item");
            var flame = new GameObject("flame");
            flame.transform.SetParent(attach.transform, false);
            flame.transform.localPosition = new Vector3(0f, -0.35f, 0f);
            flame.AddComponent<Light>();
            foreach (var (name, token) in new[] { ("LeatherScraps", "item_leatherscraps"), ("Resin", "item_resin"), ("Bronze", "item_bronze"),
                         ("FineWood", "item_finewood"), ("GreydwarfEye", "item_greydwarfeye"), ("Wood", "item_wood"), ("Stone", "item_stone") })
                Item(name, token, ItemDrop.ItemData.ItemType.Material, 50);
            Item("Hammer", "item_hammer", ItemDrop.ItemData.ItemType.Tool, 1).AddComponent<PieceTable>();

            foreach (var (name, token) in new[] { ("forge", "$piece_forge"), ("piece_workbench", "$piece_workbench") })
                Prefab(name, LayerMask.NameToLayer("piece")).AddComponent<CraftingStation>().m_name = token;
            foreach (var (name, mat) in new[] { ("wood_wall", "woodwall"), ("stone_wall_1x1", "stonewall") })
            {
                GameObject wall = Prefab(name, LayerMask.NameToLayer("piece"));
                wall.AddComponent<MeshFilter>();
                wall.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mat(mat + "_snow", "Custom/Piece"), Mat(mat, "Custom/Piece") };
            }
            GameObject boar = Prefab("Boar", LayerMask.NameToLayer("character"));
            var skin = new GameObject("boar_skin");
            skin.transform.SetParent(boar.transform, false);
            skin.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Mat("Boar_mat", "Standard");
            var mixer = new AudioMixerGroup { name = "SFX" };
            foreach (string fx in new[] { "sfx_build_hammer_wood", "sfx_build_hammer_crystal", "sfx_pickable_pick", "fx_iceshard_hit",
                         "fx_DvergerMage_Ice_hit", "vfx_Potion_eitr_minor", "fx_guardstone_permitted_add", "fx_guardstone_activate" })
            {
                GameObject go = Prefab(fx);
                go.AddComponent<ZNetView>();
                go.AddComponent<Effect>();
                if (fx.StartsWith("sfx_")) go.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
            }
        }

        // ------------------------------------------------------------------ commands

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string line) => Capture(() =>
        {
            try { Execute(line); }
            catch (Exception e) { System.Console.WriteLine("[exception] " + e); }
        });

        /// <summary>What an action prints.</summary>
        public static string Capture(Action act)
        {
            TextWriter outer = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { act(); }
            finally { System.Console.SetOut(outer); }
            return output.ToString();
        }

        private void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            float F(int i) => float.Parse(a[i], Inv);
            switch (a[0])
            {
                case "language": Localization.instance.SetLanguage(a[1]); break;
                case "screen": Screen(a[1]); break;
                case "wall": Wall(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)), a.Length > 7 ? F(7) : 0f); break;
                case "move": Player.transform.position = new Vector3(F(1), F(2), F(3)); Frame(); break;
                case "look": Player.SetLookDir(new Vector3(F(1), F(2), F(3)) - Player.m_eye.position); Frame(); break;
                case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
                case "equip": Equip(a[1], true); break;
                case "unequip": Equip(a[1], false); break;
                case "press": ZInput.Press(a[1]); Frame(); break;
                case "key": ZInput.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1])); Frame(); break;
                case "wheel": ZInput.Scroll(F(1)); Frame(); break;
                case "wait": for (int i = Mathf.RoundToInt(F(1) / Engine.FrameTime); i > 0; i--) Frame(); break;
                case "inventory": if (a[1] == "open") InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); Frame(); break;
                case "place": Place(a[1]); break;
                case "build": Build(); break;
                case "dismantle": Say(Player.RemovePiece() ? "dismantled" : "nothing to dismantle"); Frame(); break;
                case "hover": Hover(); break;
                case "bag": Bag(); break;
                case "tooltip": Tooltip(int.Parse(a[1])); break;
                case "icon": Icon(int.Parse(a[1])); break;
                case "ground": Ground(); break;
                case "recipes": Recipes(); break;
                case "view": View(); break;
                case "ui": Ui(); break;
                case "click": Click(line.Substring(line.IndexOf(' ') + 1).Trim()); break;
                case "cell": Cell(int.Parse(a[1])); break;
                case "inspect": Inspect(a.Length > 1 ? a[1] : null); break;
                case "peer": Peer(a); break;
                default: Say("unknown command: " + a[0]); break;
            }
        }

        private static void Say(string s) => System.Console.WriteLine(s);
        private static string L(string s) => Localization.instance.Localize(s);
        private static string Yaw(Quaternion q) => Mathf.RoundToInt(q.eulerAngles.y).ToString(Inv);

        /// <summary>One frame with the input set by the command.</summary>
        private void Frame()
        {
            Engine.Frame();
            ZInput.ClearFrame();
        }

        private void Screen(string file)
        {
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(File.ReadAllBytes(file))) { Say("cannot read " + file); return; }
            UnityEngine.Screen.SetImage(tex);
            Say("screen " + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height);
        }

        private static void Wall(Vector3 centre, Vector3 size, float yaw)
        {
            var go = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            go.transform.SetPositionAndRotation(centre, Quaternion.Euler(0f, yaw, 0f));
            go.AddComponent<BoxCollider>().size = size;
        }

        private void Give(string prefab, int n)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (!go) { Say("no item " + prefab); return; }
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = n;
            item.m_dropPrefab = go;
            Say(Player.GetInventory().AddItem(item) ? "gave " + n + " " + prefab : "bag full");
        }

        private ItemDrop.ItemData BagItem(string prefab) =>
            Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);

        private ItemDrop.ItemData Slot(int n) => Player.GetInventory().GetItemAt((n - 1) % Inventory.Width, (n - 1) / Inventory.Width);

        private void Equip(string prefab, bool on)
        {
            ItemDrop.ItemData item = BagItem(prefab);
            if (item == null) { Say("no " + prefab + " in the bag"); return; }
            if (on) Player.EquipItem(item); else Player.UnequipItem(item);
            Frame();
        }

        private void Place(string piece)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(piece);
            if (!prefab || !prefab.GetComponent<Piece>()) { Say("no piece " + piece); return; }
            Player.SetSelectedPiece(prefab);
            Frame();
            Transform g = Ghost();
            Say(g && g.gameObject.activeSelf ? "ghost at " + g.position + " facing " + Yaw(g.rotation) : "no place for the ghost");
        }

        private Transform Ghost() =>
            ((GameObject)typeof(Player).GetField("m_placementGhost", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Player))?.transform;

        private void Build()
        {
            GameObject go = Player.PlacePiece();
            if (!go) { Say("nothing to build"); return; }
            Player.SetSelectedPiece(null);
            Say("placed " + go.name.Replace("(Clone)", "") + " at " + go.transform.position + " facing " + Yaw(go.transform.rotation));
            Frame();
        }

        private void Hover()
        {
            GameObject h = Player.GetHoverObject();
            Hoverable hv = h ? h.GetComponentInParent<Hoverable>() : null;
            if (hv == null) { Say("nothing"); return; }
            Say(hv.GetHoverName());
            Say(L(hv.GetHoverText()));
        }

        private static string Data(ItemDrop.ItemData i) =>
            i.m_customData.Count == 0 ? "" : " {" + string.Join(", ", i.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}";

        private void Bag()
        {
            foreach (ItemDrop.ItemData i in Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y * Inventory.Width + i.m_gridPos.x))
                Say((i.m_gridPos.y * Inventory.Width + i.m_gridPos.x + 1) + ": " + L(i.m_shared.m_name) + " x" + i.m_stack
                    + (i.m_equipped ? " (equipped)" : "") + Data(i));
        }

        private void Tooltip(int n)
        {
            ItemDrop.ItemData i = Slot(n);
            if (i == null) { Say("empty slot"); return; }
            Say(L(ItemDrop.ItemData.GetTooltip(i, i.m_quality, false, 0f, -1, true)));
        }

        private void Icon(int n)
        {
            ItemDrop.ItemData i = Slot(n);
            Sprite s = i?.GetIcon();
            Say(s ? s.name + " " + s.rect.width + "x" + s.rect.height + " of " + s.texture.name + " " + s.texture.width + "x" + s.texture.height : "no icon");
        }

        private static void Ground()
        {
            foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>())
                Say(d.name.Replace("(Clone)", "") + " x" + d.m_itemData.m_stack + " at " + d.transform.position + Data(d.m_itemData));
        }

        private static string Needs(Piece.Requirement[] rs) =>
            string.Join(", ", rs.Select(r => (r.m_resItem ? r.m_resItem.name : "?") + " " + r.m_amount));

        private static void Recipes()
        {
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                Say("recipe " + r.m_item.name + " at " + (r.m_craftingStation ? r.m_craftingStation.name : "hand") + " level "
                    + r.m_minStationLevel + ": " + Needs(r.m_resources));
            foreach (PieceTable t in ObjectDB.instance.m_items.Select(i => i.GetComponent<PieceTable>()).Where(t => t))
                foreach (GameObject g in t.m_pieces)
                {
                    Piece p = g.GetComponent<Piece>();
                    Say("piece " + g.name + " (" + L(p.m_name) + ") in " + t.name + ", " + p.m_category + ", at "
                        + (p.m_craftingStation ? p.m_craftingStation.name : "none") + ": " + Needs(p.m_resources));
                }
        }

        private void View()
        {
            Type mv = Type.GetType("VolvaMirror.MirrorView, VolvaMirror");
            object P(string n) => mv?.GetProperty(n).GetValue(null);
            Say("active " + P("Active") + ", selfie " + P("Selfie") + ", fov " + ((float)P("Fov")).ToString("0.0", Inv));
            Transform cam = GameCamera.instance.transform;
            Camera c = cam.GetComponent<Camera>();
            Say("camera at " + cam.position + " looking " + cam.forward + ", field of view " + c.fieldOfView.ToString("0.0", Inv));
            Say("hud hidden " + Hud.instance.m_userHidden + ", hidden renderers "
                + Player.GetComponentsInChildren<Renderer>(true).Count(r => r.forceRenderingOff));
            GameObject ui = GameObject.Find("VolvaMirrorUI");
            if (ui && ui.GetComponent<Canvas>().enabled)
                foreach (Text t in ui.GetComponentsInChildren<Text>())
                    if (t.text.Length > 0) Say("caption " + t.name + ": " + t.text);
        }

        private static GameObject Panel()
        {
            foreach (Transform t in GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>())
                if (t.name == "WoodPanel" && t.gameObject.activeInHierarchy) return t.gameObject;
            return null;
        }

        private static List<Button> Cells(GameObject panel) =>
            panel.GetComponentsInChildren<Button>().Where(b => b.name == "cell").ToList();

        private static void Ui()
        {
            GameObject panel = Panel();
            if (!panel) { Say("no panel open"); return; }
            foreach (Text t in panel.GetComponentsInChildren<Text>())
            {
                Button b = t.GetComponentInParent<Button>();
                if (b) Say("button [" + t.text + "]" + (b.interactable ? "" : " (disabled)"));
                else if (t.text.Length > 0) Say("text " + t.text);
            }
            List<Button> cells = Cells(panel);
            for (int i = 0; i < cells.Count; i++)
            {
                RawImage pic = cells[i].GetComponentInChildren<RawImage>();
                Color bg = cells[i].GetComponent<Image>().color;
                Say("cell " + (i + 1) + (bg.g > 0.5f ? " (selected)" : "") + ": "
                    + (pic.texture ? pic.texture.width + "x" + pic.texture.height + " in " + ((RectTransform)pic.transform).sizeDelta : "no picture"));
            }
        }

        private void Press(Button b)
        {
            if (b.interactable) b.onClick.Invoke();
            else Say("not interactable");
            Frame();
        }

        private void Click(string label)
        {
            GameObject panel = Panel();
            Button b = panel ? panel.GetComponentsInChildren<Button>().FirstOrDefault(x => x.GetComponentInChildren<Text>()?.text == label) : null;
            if (!b) { Say("no button " + label); return; }
            Press(b);
        }

        private void Cell(int n)
        {
            GameObject panel = Panel();
            List<Button> cells = panel ? Cells(panel) : new List<Button>();
            if (n < 1 || n > cells.Count) { Say("no cell " + n); return; }
            Press(cells[n - 1]);
        }

        private void Inspect(string name)
        {
            GameObject target = name == null ? Player.GetHoverObject() : GameObject.Find(name) ?? GameObject.Find(name + "(Clone)");
            if (target && name == null)
            {
                Piece p = target.GetComponentInParent<Piece>();
                ItemDrop d = target.GetComponentInParent<ItemDrop>();
                target = p ? p.gameObject : d ? d.gameObject : target;
            }
            if (!target) { Say("nothing to inspect"); return; }
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                Texture t = m ? m.mainTexture : null;
                Say(r.name + ": " + (r.enabled && !r.forceRenderingOff ? "shown" : "hidden") + ", scale " + r.transform.localScale
                    + (r.transform.localRotation != Quaternion.identity ? ", turned " + r.transform.localEulerAngles : "")
                    + ", material " + (m ? m.name : "none") + ", texture " + (t ? t.name + " " + t.width + "x" + t.height : "none")
                    + (m && m.mainTextureScale != Vector2.one ? ", showing " + m.mainTextureScale + " from " + m.mainTextureOffset : ""));
            }
        }

        private void Peer(string[] a)
        {
            long uid = long.Parse(a[1]);
            if (a.Length == 2)
            {
                ZNet.instance.AddPeer(new ZNetPeer(uid));
                Say("peer " + uid + " joined");
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(byte.Parse(a[3]));
            pkg.Write(a[4]);
            if (a.Length > 5) pkg.Write(File.ReadAllBytes(a[5]));
            var call = new ZPackage();
            call.Write(pkg.GetArray());
            call.SetPos(0);
            ZRoutedRpc.instance.Deliver(uid, a[2], call);
            Frame();
        }
    }
}

/*
 * Shows a panel at a cauldron that lists the shots held by the player's mirror as a three-column
 * grid of thumbnails, lets one be selected, and either develops it through the cauldron for one
 * leather scrap and one resin or erases it after a second confirming click. One panel is built on
 * the first Open and then reused by hiding and showing it. Open points the panel at a cauldron,
 * clears the selection and calls Refresh, which rebuilds every cell from the mirror's current
 * shots. Each click that changes state calls Refresh again, and Update closes the panel when the
 * player walks away or presses Escape or Use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace VolvaMirror
{
    // Pick one unphotographed past shot from the carried mirror and spend a Leather Scrap + Resin.
    public class DevelopUI : MonoBehaviour
    {
        /// <summary>
        /// The one shared panel instance; null until Build first runs, then kept across openings.
        /// </summary>
        private static DevelopUI s_ui;
        public static bool IsOpen => s_ui && s_ui.gameObject.activeSelf;

        /// <summary>
        /// Panel size, and the size of one grid cell in UI units; Refresh spaces cells CellW + 22
        /// apart across and CellH + 22 apart down.
        /// </summary>
        private const float W = 860, H = 600;
        private const float CellW = 240, CellH = 180;

        private VisionCauldron m_cauldron;
        private Text m_cost, m_empty;
        private Button m_develop, m_erase;
        private readonly List<GameObject> m_cells = new List<GameObject>();
        /// <summary>
        /// Id of the selected shot, or null for none; Refresh picks the last shot when this is
        /// null.
        /// </summary>
        private string m_selected;
        /// <summary>
        /// Set by OnEnable so that the first Update after opening ignores the Use button and the
        /// press that opened the panel does not close it at once.
        /// </summary>
        private bool m_justOpened;
        /// <summary>
        /// Unscaled time until which another Erase click counts as the confirmation; 0 when no
        /// confirmation is pending.
        /// </summary>
        private float m_confirmUntil;
        private Text m_eraseText;

        public static void Open(VisionCauldron c)
        {
            // Without Jotunn's front GUI canvas there is nothing to parent the panel to, so
            // opening does nothing.
            if (GUIManager.CustomGUIFront == null) return;
            if (!s_ui) Build();
            s_ui.m_cauldron = c;
            // Clearing the selection lets Refresh choose the default shot for this opening.
            s_ui.m_selected = null;
            s_ui.gameObject.SetActive(true);
            GUIManager.BlockInput(true);
            s_ui.Refresh();
            Assets.PlayAt("vm_bookFlip2", c.transform.position, 0.5f);
            Assets.PlayAt("vm_magic_5", c.transform.position, 0.4f);
        }

        private void Close()
        {
            gameObject.SetActive(false);
            GUIManager.BlockInput(false);
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // Closes when the local player is gone, the cauldron no longer exists, the player is
            // more than 5 units from it, Escape is pressed, or Use is pressed on any frame but the
            // first one after opening.
            if (!p || !m_cauldron || Vector3.Distance(p.transform.position, m_cauldron.transform.position) > 5f
                || ZInput.GetKeyDown(KeyCode.Escape)
                || (ZInput.GetButtonDown("Use") && Time.frameCount > 0 && !m_justOpened))
                Close();
            m_justOpened = false;
            // Once the three-second confirm window has passed, the Erase label goes back to
            // normal, so the next click arms the confirmation again.
            if (m_confirmUntil > 0 && Time.unscaledTime > m_confirmUntil)
            {
                m_confirmUntil = 0;
                if (m_eraseText) m_eraseText.text = Localization.instance.Localize("$vm_erase");
            }
        }

        private void OnEnable() { m_justOpened = true; }

        /// <summary>
        /// Creates the wood panel centred on the front canvas, attaches the DevelopUI component to
        /// it and adds the fixed labels and buttons; their texts are localized once, here.
        /// </summary>
        private static void Build()
        {
            var gm = GUIManager.Instance;
            var root = gm.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, W, H, false);
            s_ui = root.AddComponent<DevelopUI>();

            Label(root.transform, "$vm_cauldron", new Vector2(0, -22), 34, gm.NorseBold, new Color(1f, 0.82f, 0.45f));
            Label(root.transform, "$vm_choose", new Vector2(0, -66), 18, gm.AveriaSerifBold, new Color(0.9f, 0.85f, 0.75f));
            s_ui.m_empty = Label(root.transform, "$vm_mirror_empty", new Vector2(0, -280), 20, gm.AveriaSerifBold, new Color(0.8f, 0.75f, 0.65f));
            // The cost text is filled in by each Refresh.
            s_ui.m_cost = Label(root.transform, "", new Vector2(0, -492), 18, gm.AveriaSerifBold, Color.white);

            s_ui.m_develop = MakeButton(root.transform, "$vm_develop", new Vector2(40, -548), () => s_ui.DoDevelop(), 230, 50);
            MakeButton(root.transform, "$vm_close", new Vector2(310, -548), () => s_ui.Close(), 160, 46);
            s_ui.m_erase = MakeButton(root.transform, "$vm_erase", new Vector2(-325, -554), () => s_ui.DoErase(), 150, 36);
            // The erase button's label is kept so that DoErase and Update can switch it between
            // the normal and the confirm text.
            s_ui.m_eraseText = s_ui.m_erase.GetComponentInChildren<Text>();
            if (s_ui.m_eraseText)
            {
                s_ui.m_eraseText.color = new Color(1f, 0.6f, 0.55f);
                s_ui.m_eraseText.fontSize = 15;
            }

            root.SetActive(false);
        }

        /// <summary>
        /// Text anchored to the parent's top centre, 800 wide and 1.8 times the font size tall,
        /// centred in its box.
        /// </summary>
        private static Text Label(Transform parent, string text, Vector2 pos, int size, Font font, Color color)
        {
            var go = GUIManager.Instance.CreateText(Localization.instance.Localize(text), parent, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), pos, font, size, color, true, Color.black, 800, size * 1.8f, false);
            var t = go.GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
            return t;
        }

        private static Button MakeButton(Transform parent, string text, Vector2 pos, UnityEngine.Events.UnityAction a, float w, float h)
        {
            var b = GUIManager.Instance.CreateButton(Localization.instance.Localize(text), parent, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), pos, w, h).GetComponent<Button>();
            b.onClick.AddListener(a);
            return b;
        }

        /// <summary>
        /// Destroys and recreates every cell on each call. Cells go three to a row: column i % 3
        /// minus 1 gives x of -262, 0 or 262 (CellW + 22 = 262), and row 0 centres at y -208 and
        /// row 1 at -410 (118 + row × 202 + 90, negated because y runs down from the panel's top
        /// edge).
        /// </summary>
        private void Refresh()
        {
            foreach (var c in m_cells) Destroy(c);
            m_cells.Clear();
            var p = Player.m_localPlayer;
            var item = Mirror.Any(p);
            var shots = Mirror.Shots(item);
            if (m_selected == null && shots.Count > 0) m_selected = shots[shots.Count - 1].Id;
            m_empty.gameObject.SetActive(shots.Count == 0);

            for (int i = 0; i < shots.Count; i++)
            {
                var s = shots[i];
                int col = i % 3, row = i / 3;
                var pos = new Vector2((col - 1) * (CellW + 22), -(118 + row * (CellH + 22) + CellH / 2f));
                m_cells.Add(Cell(s, pos, s.Id == m_selected));
            }

            // Develop needs a player, at least one of each material and a shot; Erase needs only a
            // selection. Both counts are shown even when short, each coloured green or red by Col.
            bool canAfford = p && Have(p) && shots.Count > 0;
            int sc = p ? VisionCauldron.Have(p, "LeatherScraps") : 0, rc = p ? VisionCauldron.Have(p, "Resin") : 0;
            m_cost.text = Localization.instance.Localize("$vm_cost:  " + Col(sc >= 1) + "1 $item_leatherscraps (" + sc + ")</color>,  "
                + Col(rc >= 1) + "1 $item_resin (" + rc + ")</color>");
            m_develop.interactable = canAfford && m_selected != null;
            m_erase.interactable = m_selected != null;
        }

        private static bool Have(Player p) => VisionCauldron.Have(p, "LeatherScraps") >= 1 && VisionCauldron.Have(p, "Resin") >= 1;
        private static string Col(bool ok) => ok ? "<color=#C8F0B0>" : "<color=#FF8A80>";

        /// <summary>
        /// Builds one clickable thumbnail as a child of the panel, 8 units larger than the picture,
        /// so that the teal background of a selected cell shows as a border.
        /// </summary>
        private GameObject Cell(Shot sh, Vector2 pos, bool selected)
        {
            var go = new GameObject("cell", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(transform, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.anchoredPosition = pos;
            r.sizeDelta = new Vector2(CellW + 8, CellH + 8);
            var bg = go.AddComponent<Image>();
            bg.color = selected ? new Color(0.35f, 0.95f, 0.88f, 0.95f) : new Color(0.1f, 0.07f, 0.05f, 0.85f);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            // Copied into a local so that the click handler selects this shot's id. The handler
            // then rebuilds the whole grid to move the highlight.
            string id = sh.Id;
            btn.onClick.AddListener(() => { m_selected = id; Assets.PlayAt("vm_bookFlip1", m_cauldron.transform.position, 0.35f); Refresh(); });

            var pic = new GameObject("pic", typeof(RectTransform));
            var ri = pic.AddComponent<RawImage>();
            var pr = ri.rectTransform;
            pr.SetParent((RectTransform)go.transform, false);
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            // Tall shots (600x800) get a 3:4 box, 240 × 0.5625 = 135 wide by the full 180 high.
            pr.sizeDelta = sh.Tall ? new Vector2(CellW * 0.5625f, CellH) : new Vector2(CellW, CellH);
            // A shot whose photo PhotoStore does not return shows as a grey box.
            var tex = PhotoStore.Get(sh.Id);
            ri.texture = tex;
            ri.color = tex ? Color.white : new Color(0.3f, 0.3f, 0.32f);
            // The picture ignores raycasts, so clicks reach the cell's button beneath it.
            ri.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Looks the selected shot up again in the mirror and does nothing if the result has a null
        /// Id. If the cauldron's Develop returns true the panel closes; otherwise it refreshes, so
        /// the counts and buttons show the current state.
        /// </summary>
        private void DoDevelop()
        {
            var p = Player.m_localPlayer;
            var item = Mirror.Any(p);
            if (!p || item == null || m_selected == null) return;
            var shot = Mirror.Shots(item).Find(s => s.Id == m_selected);
            if (shot.Id == null) return;
            if (m_cauldron.Develop(p, item, shot)) Close();
            else Refresh();
        }

        /// <summary>
        /// A first click, or any click after the window has run out, arms a three-second
        /// confirmation and shows the confirm label. A click within those three seconds removes the
        /// selected shot from the mirror, restores the label and clears the selection, and Refresh
        /// then selects the last remaining shot.
        /// </summary>
        private void DoErase()
        {
            var item = Mirror.Any(Player.m_localPlayer);
            if (item == null || m_selected == null) return;
            if (Time.unscaledTime > m_confirmUntil)
            {
                m_confirmUntil = Time.unscaledTime + 3f;
                if (m_eraseText) m_eraseText.text = Localization.instance.Localize("$vm_erase_sure");
                return;
            }
            m_confirmUntil = 0;
            if (m_eraseText) m_eraseText.text = Localization.instance.Localize("$vm_erase");
            Mirror.Remove(item, m_selected);
            m_selected = null;
            Assets.PlayAt("vm_shatter_Sample4", m_cauldron.transform.position, 0.5f);
            Refresh();
        }
    }
}

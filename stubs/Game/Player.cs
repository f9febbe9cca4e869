// Stand-in for the game's player, its input and what it hovers and uses, written for this project
// from what src/ calls and patches: the player's Update turns the frame's input into the game's
// actions (Use, hotbar keys, Attack, Block, the hammer's placement ghost).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>The game's input: what the host presses is down for one frame.</summary>
public static class ZInput
{
    private static readonly HashSet<string> s_buttons = new HashSet<string>();
    private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    private static float s_wheel;

    /// <summary>Sets the input of the next frame; ClearFrame empties it after the frame.</summary>
    public static void Press(string button) => s_buttons.Add(button);
    public static void PressKey(KeyCode key) => s_keys.Add(key);
    public static void Scroll(float wheel) => s_wheel = wheel;
    public static void ClearFrame() { s_buttons.Clear(); s_keys.Clear(); s_wheel = 0f; }

    public static bool GetButtonDown(string name) => s_buttons.Contains(name);
    /// <summary>
    /// True only in the frame the button was pressed, unlike the game's GetButton, which stays true
    /// while the button is held, so a hold lasts one frame here.
    /// </summary>
    public static bool GetButton(string name) => s_buttons.Contains(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keys.Contains(key);
    public static float GetMouseScrollWheel() => s_wheel;
}

public class Character : MonoBehaviour
{
    protected bool m_dead;
    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    private readonly Dictionary<ItemDrop.ItemData, GameObject> m_visuals = new Dictionary<ItemDrop.ItemData, GameObject>();
    public Transform m_rightHand;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Only prints and always returns true, with none of the game's weapon, stamina or
        // animation checks.
        System.Console.WriteLine("[action] " + name + " attacks");
        return true;
    }

    /// <summary>Puts an instance of the item prefab's attach child into the hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_equipped) return false;
        item.m_equipped = true;
        Transform attach = item.m_dropPrefab ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach)
        {
            GameObject visual = Instantiate(attach.gameObject, m_rightHand ? m_rightHand : transform, false);
            m_visuals[item] = visual;
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        if (m_visuals.TryGetValue(item, out GameObject v)) { Destroy(v); m_visuals.Remove(item); }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_maxInteractDistance = 3f;
    public float m_maxPlaceDistance = 8f;
    public long m_playerID = 5001L;
    public string m_playerName = "Halla";
    private GameObject m_placementGhost;
    private GameObject m_buildPiece;
    private GameObject m_hovering;
    private Vector3 m_lookDir = Vector3.forward;
    public bool m_blocking;

    private void Awake()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z)); }
    public GameObject GetHoverObject() => m_hovering;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Prints the localized text to the console and ignores the message type, amount and icon,
        // which the game shows on its HUD.
        System.Console.WriteLine("[message] " + Localization.instance.Localize(msg));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Only attack and block take effect here, while movement, jump, crouch, run, dodge and the
        // secondary attack are ignored.
        if (attack) StartAttack(null, false);
        if (block && !m_blocking) System.Console.WriteLine("[action] " + name + " blocks");
        m_blocking = blockHold;
    }

    private void Update()
    {
        FindHover();
        if (m_buildPiece) UpdatePlacementGhost(false);
        bool menus = InventoryGui.IsVisible() || Jotunn.Managers.GUIManager.IsInputBlocked;
        if (!menus)
        {
            SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
                ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), false, false, false, false);
        }
        if (menus || !m_hovering) return;
        Interactable target = m_hovering.GetComponentInParent<Interactable>();
        if (target == null) return;
        if (ZInput.GetButtonDown("Use")) target.Interact(this, false, false);
        // Hotbar keys here only offer the item to the hovered Interactable. With nothing hovered,
        // or when it refuses, the item is not equipped or consumed as the game would do.
        for (int i = 0; i < 8; i++)
        {
            if (!ZInput.GetKeyDown(KeyCode.Alpha1 + i)) continue;
            ItemDrop.ItemData item = m_inventory.GetItemAt(i, 0);
            if (item != null) target.UseItem(this, item);
        }
    }

    /// <summary>The first collider within reach along the look direction whose parents hold a Hoverable.</summary>
    private void FindHover()
    {
        m_hovering = null;
        if (!m_eye) return;
        foreach (RaycastHit h in Physics.RaycastAll(m_eye.position, m_lookDir, m_maxInteractDistance))
        {
            if (h.collider.transform.IsChildOf(transform) || (m_placementGhost && h.collider.transform.IsChildOf(m_placementGhost.transform))) continue;
            if (h.collider.GetComponentInParent<Hoverable>() != null) m_hovering = h.collider.gameObject;
            return;
        }
    }

    /// <summary>Selects a hammer piece, making a placement ghost of it; null puts the hammer away.</summary>
    public void SetSelectedPiece(GameObject piece)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_buildPiece = piece;
        m_placementGhost = null;
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        UpdatePlacementGhost(false);
    }

    /// <summary>Moves the ghost to the crosshair, facing the way the player faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost || !m_eye) return;
        Transform cam = GameCamera.instance ? GameCamera.instance.transform : m_eye;
        RaycastHit best = default;
        float bestDist = float.MaxValue;
        foreach (RaycastHit h in Physics.RaycastAll(cam.position, cam.forward, 50f))
        {
            if (h.collider.transform.IsChildOf(transform)) continue;
            best = h;
            bestDist = h.distance;
            break;
        }
        if (bestDist > m_maxPlaceDistance + 3f) { m_placementGhost.SetActive(false); return; }
        m_placementGhost.SetActive(true);
        Vector3 f = transform.forward;
        m_placementGhost.transform.SetPositionAndRotation(best.point, Quaternion.LookRotation(new Vector3(f.x, 0f, f.z)));
    }

    /// <summary>Builds the selected piece where its ghost stands.</summary>
    public GameObject PlacePiece()
    {
        // No materials are taken from the inventory and no placement checks run, unlike placing in
        // the game.
        if (!m_buildPiece || !m_placementGhost || !m_placementGhost.activeSelf) return null;
        Transform g = m_placementGhost.transform;
        return Instantiate(m_buildPiece, g.position, g.rotation);
    }

    /// <summary>Removes the hovered piece as the hammer does: its materials drop, then it is destroyed.</summary>
    public bool RemovePiece()
    {
        // No permission or removability check runs before removal here.
        Piece piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        if (!piece) return false;
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

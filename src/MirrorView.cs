using System.Collections;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace VolvaMirror;

/// <summary>
/// Looking through the hand mirror. While it is held up, the mirror takes over the camera and the zoom. A click
/// freezes the view into a photograph, which is stored on the mirror. Block leaves the view again, and so do menus,
/// the inventory, death or putting the mirror away.
/// </summary>
public class MirrorView : MonoBehaviour
{
    private const int ShotW = 800;
    private const int ShotH = 600;

    public static bool Active { get; private set; }
    public static bool Selfie { get; private set; }
    public static float Fov { get; private set; } = 55f;
    private float m_fovTarget = 55f;
    private float m_camDistance = -1f;
    private bool m_tall;
    private bool m_busy;
    // The unpainted copy of a capture under way, freed by Exit if the capture is cut short.
    private Texture2D m_raw;
    private float m_enterT;
    private float m_cooldown;
    private bool m_hudWasHidden;
    private ZRoutedRpc m_rpcFor;
    private readonly List<Renderer> m_hidden = new List<Renderer>();

    // ------------------------------------------------------------------ reflected fields

    private static readonly AccessTools.FieldRef<GameCamera, float> CamDistance =
        AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    /// <summary>
    /// The postfix runs after the game has placed its camera this frame, so the position, rotation
    /// and FOV set here win for that frame.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static class CameraPatch
    {
        /// <summary>
        /// Only while the mirror is up: places the game camera. The normal view sits just ahead of the eyes and
        /// looks where the player looks. The selfie view holds the lens out at arm's length in front of the player
        /// and turns it back at the face. The body is turned to face the lens.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            if (!Active)
            {
                return;
            }
            var p = Player.m_localPlayer;
            if (!p)
            {
                return;
            }

            Vector3 eye = p.m_eye.position;
            Vector3 look = p.GetLookDir();

            Vector3 camPos;
            Quaternion camRot;
            if (!Selfie)
            {
                // Ahead of the eye by 12 cm, so the player's own head is not inside the view.
                camPos = eye + look * 0.12f;
                camRot = Quaternion.LookRotation(look);
            }
            else
            {
                // Forward on the ground plane. The lens is raised or lowered with the look pitch and is pulled in
                // short of any wall.
                Vector3 fwd = new Vector3(look.x, 0f, look.z).normalized;
                // The pitch is clamped to ±0.7, so the lens rises or drops at most 0.56 m. It also
                // sits 0.12 m to the right of centre.
                Vector3 want = eye + fwd * 1.25f + Vector3.up * Mathf.Clamp(look.y, -0.7f, 0.7f) * 0.8f
                               + p.transform.right * 0.12f;
                Vector3 d = want - eye;
                // A sphere of 0.12 m keeps the lens off walls. The lens is never pulled closer
                // than 0.45 m to the eye, even if that puts it inside geometry.
                if (Physics.SphereCast(eye, 0.12f, d.normalized, out var hit, d.magnitude,
                        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")))
                {
                    want = eye + d.normalized * Mathf.Max(0.45f, hit.distance - 0.05f);
                }

                camPos = want;
                // This aims 6 cm below the eye point.
                camRot = Quaternion.LookRotation((eye - Vector3.up * 0.06f) - camPos);
                // The body is turned flat along the look direction so it faces the lens.
                p.transform.rotation = Quaternion.LookRotation(fwd);
            }

            __instance.transform.SetPositionAndRotation(camPos, camRot);

            // The mirror's zoom, and a short near plane so that close geometry is not clipped.
            var cam = __instance.GetComponent<Camera>();
            if (cam)
            {
                cam.fieldOfView = Fov;
                cam.nearClipPlane = 0.05f;
            }
            if (__instance.m_skyCamera)
            {
                __instance.m_skyCamera.fieldOfView = Fov;
            }
        }
    }

    // ------------------------------------------------------------------ loop

    private void Update()
    {
        // This is called every frame but registers only when the routed-RPC instance has changed,
        // i.e. once per new instance.
        RegisterRpc();

        var p = Player.m_localPlayer;
        var mirror = Mirror.Equipped(p);
        // This counts down even while the view is closed. Only "<= 0" is tested, so going negative
        // does no harm.
        m_cooldown -= Time.deltaTime;

        if (!Active)
        {
            // The press that opens the view returns at once, so the same Block press is not read
            // again as a request to leave.
            if (mirror != null && ZInput.GetButtonDown("Block") && CanUse(p))
            {
                Enter();
            }
            return;
        }

        // Leaving is checked before the busy test, so death, a menu or putting the mirror away
        // also cut a capture short. Exit stops the coroutine.
        if (mirror == null || !p || p.IsDead() || !CanUse(p))
        {
            Exit();
            return;
        }

        // While a photo is being taken, all input is ignored, Block included. Layout still runs so
        // the runes and the glint keep moving.
        if (m_busy)
        {
            Layout();
            return;
        }

        if (ZInput.GetButtonDown("Block"))
        {
            Exit();
            return;
        }

        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel > 0f)
        {
            // Each notch scales by 0.86: 55 becomes 47.3, then 40.7. At the normal limits the
            // readout shows 55/10 = x5.5 and 55/72 = x0.8.
            m_fovTarget *= 0.86f;
        }
        else if (wheel < 0f)
        {
            m_fovTarget /= 0.86f;
        }

        // Selfies want to be wider still, arm's length rarely gives much more.
        m_fovTarget = Selfie ? Mathf.Clamp(m_fovTarget, 32f, 75f) : Mathf.Clamp(m_fovTarget, 10f, 72f);

        if (ZInput.GetButtonDown("SecondaryAttack"))
        {
            ToggleSelfie(p);
        }

        if (ZInput.GetKeyDown(Plugin.TurnKey.Value, true))
        {
            // Switch between the landscape and the portrait glass.
            m_tall = !m_tall;
            // Restarting the ease-in at 0.1 of its 0.25 s gives a short settle from about 1.04
            // scale rather than the full 1.06.
            m_enterT = 0.1f;
            Play("vm_creak2", 0.5f);
        }

        if (ZInput.GetButtonDown("Attack") && m_cooldown <= 0f)
        {
            // The same limit is shown in the count caption.
            if (Mirror.Shots(mirror).Count >= Mirror.Capacity)
            {
                p.Message(MessageHud.MessageType.Center, "$vm_mirror_full");
                Play("vm_shatter_LedasLuzta2", 0.5f);
            }
            else
            {
                StartCoroutine(Capture(p, mirror));
            }
        }

        // The FOV closes about 8/s of the remaining gap. If a frame is longer than 0.125 s, Lerp
        // clamps and it snaps to the target.
        Fov = Mathf.Lerp(Fov, m_fovTarget, Time.deltaTime * 8f);

        Layout();
    }

    private static bool CanUse(Player p)
    {
        return p && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
               && !TextInput.IsVisible() && !Console.IsVisible() && !StoreGui.IsVisible()
               && !Hud.IsPieceSelectionVisible() && !DevelopUI.IsOpen
               && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    // ------------------------------------------------------------------ enter / exit

    private void Enter()
    {
        // The UI must exist before m_freeze, m_frost and m_flash are touched below.
        BuildUI();
        Active = true;
        Selfie = false;
        m_tall = false;
        Fov = m_fovTarget = 55f;
        m_enterT = 0f;
        m_busy = false;

        m_freeze.gameObject.SetActive(false);
        m_frost.color = new Color(1f, 1f, 1f, 0f);
        m_flash.color = new Color(1f, 1f, 1f, 0f);
        m_canvas.enabled = true;

        if (Hud.instance)
        {
            // Hide the HUD, remembering whether the player had already hidden it.
            m_hudWasHidden = Hud.instance.m_userHidden;
            Hud.instance.m_userHidden = true;
        }

        if (GameCamera.instance)
        {
            // Saved so Exit can put the camera distance back. The start value of -1 means nothing
            // was saved, and no restore happens then.
            m_camDistance = CamDistance(GameCamera.instance);
        }

        HideSelf(true);
        Play("vm_magic_6", 0.7f);
        Play("vm_cloth1", 0.5f);
    }

    private void Exit()
    {
        if (!Active)
        {
            return;
        }
        Active = false;
        Selfie = false;
        // This abandons a capture wherever it stands. Enter hides the freeze image and clears the
        // frost and flash before the next use.
        StopAllCoroutines();
        m_busy = false;
        if (m_raw)
        {
            Destroy(m_raw);
        }

        if (m_canvas)
        {
            m_canvas.enabled = false;
        }
        if (Hud.instance)
        {
            Hud.instance.m_userHidden = m_hudWasHidden;
        }
        if (GameCamera.instance && m_camDistance > 0f)
        {
            CamDistance(GameCamera.instance) = m_camDistance;
        }
        HideSelf(false);
        Play("vm_cloth2", 0.5f);
    }

    private void ToggleSelfie(Player p)
    {
        Selfie = !Selfie;
        m_fovTarget = Selfie ? 50f : 55f;
        // In selfie mode the body must be visible, because it is the subject.
        HideSelf(!Selfie);
        Play("vm_magic_3", 0.45f);
    }

    /// <summary>
    /// Only renderers that were not already forced off are recorded, so restoring never shows a
    /// part that something else had hidden.
    /// </summary>
    private void HideSelf(bool hide)
    {
        // Show again what was hidden before. If asked to hide, turn off every renderer of the local player so the
        // player's own body does not block the lens.
        foreach (var r in m_hidden)
        {
            if (r)
            {
                r.forceRenderingOff = false;
            }
        }
        m_hidden.Clear();

        var p = Player.m_localPlayer;
        if (!hide || !p)
        {
            return;
        }

        foreach (var r in p.GetComponentsInChildren<Renderer>())
        {
            if (!r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                m_hidden.Add(r);
            }
        }
    }

    // ------------------------------------------------------------------ capture

    private IEnumerator Capture(Player p, ItemDrop.ItemData mirror)
    {
        m_busy = true;
        m_cooldown = 1.2f;
        // Orientation is read once, so the crop, the output size and the stored Shot all agree.
        bool tall = m_tall;

        Play("vm_coldsnap", 0.85f);

        // Freeze.
        float t = 0f;
        while (t < 0.14f)
        {
            m_frost.color = new Color(1f, 1f, 1f, t / 0.14f * 0.55f);
            m_frost.rectTransform.localScale = Vector3.one * (1.15f - t);
            yield return null;
            t += Time.deltaTime;
        }

        // The overlay is switched off for one frame so the glass, frost and captions stay out of
        // the photo. The screenshot has to be taken after WaitForEndOfFrame, once the frame has
        // finished rendering.
        m_canvas.enabled = false;
        yield return new WaitForEndOfFrame();
        var full = ScreenCapture.CaptureScreenshotAsTexture();
        m_canvas.enabled = true;

        var rect = WindowPixels(tall);
        // Portrait swaps the sides, giving 600x800.
        int ow = tall ? ShotH : ShotW;
        int oh = tall ? ShotW : ShotH;
        var rt = RenderTexture.GetTemporary(ow, oh, 0);
        // Blit with a scale and offset crops the glass out of the full screenshot. On 1920x1080 in
        // landscape the glass is 1065.6x799.2 at (427.2, 140.4), giving a scale of (0.555, 0.74)
        // and an offset of (0.2225, 0.13). The result is stretched to 800x600.
        Graphics.Blit(full, rt,
            new Vector2(rect.width / full.width, rect.height / full.height),
            new Vector2(rect.x / full.width, rect.y / full.height));
        // The previously active render target is restored, so other rendering is not left drawing
        // into the temporary one.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var raw = m_raw = new Texture2D(ow, oh, TextureFormat.RGB24, false);
        raw.ReadPixels(new Rect(0, 0, ow, oh), 0, 0);
        raw.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Destroy(full);

        m_freeze.texture = raw;
        m_freeze.gameObject.SetActive(true);
        m_freeze.rectTransform.localScale = Vector3.one;
        m_freeze.color = Color.white;

        Assets.PlayVanillaFx(new[] { "sfx_build_hammer_crystal" }, p.transform.position + Vector3.up * 1.5f);
        Broadcast(p.transform.position + Vector3.up * 1.5f);

        // Painting runs off the main thread while the flash plays out. Both must finish before the held
        // photograph is replaced.
        var px = raw.GetPixels32();
        Color32[] painted = null;
        bool done = false;
        if (Plugin.Painterly.Value)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    painted = PhotoFx.Paint(px, ow, oh);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError("Painting failed: " + e);
                    // If painting fails, the unpainted pixels are stored, so a shot is still
                    // saved.
                    painted = px;
                }
                // This is set only after painted has been assigned, on success or failure, so the
                // loop below never reads a null array.
                done = true;
            });
        }
        else
        {
            painted = px;
            done = true;
        }

        t = 0f;
        // This runs for at least 0.5 s and then until painting is done. The flash fades from 0.75
        // to zero by about 0.21 s, and the frost rises from 0.55 to 0.9 and falls back.
        while (t < 0.5f || !done)
        {
            float f = Mathf.Clamp01(t / 0.5f);
            m_flash.color = new Color(0.85f, 0.97f, 1f, Mathf.Max(0f, 0.75f - f * 1.8f));
            m_frost.color = new Color(1f, 1f, 1f, 0.55f + 0.35f * Mathf.Sin(f * Mathf.PI));
            yield return null;
            t += Time.deltaTime;
        }
        var tex = new Texture2D(ow, oh, TextureFormat.RGB24, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 4
        };
        tex.SetPixels32(painted);
        tex.Apply();
        // The JPG quality is held to 50–100 whatever the config says.
        var jpg = tex.EncodeToJPG(Mathf.Clamp(Plugin.JpgQuality.Value, 50, 100));

        string id = PhotoStore.NewId();
        PhotoStore.Publish(id, jpg, tex);
        // Tall is stored so the photo can later be shown the right way up.
        Mirror.Add(mirror, new Shot { Id = id, Tall = tall });
        m_freeze.texture = tex;
        Destroy(raw);
        Play("vm_magic_2", 0.6f);

        // Clear the frost. Then shrink the photo towards the bottom right so it reads as put away.
        t = 0f;
        while (t < 0.75f)
        {
            m_frost.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.7f, 0f, t / 0.75f));
            yield return null;
            t += Time.deltaTime;
        }

        var start = m_freeze.rectTransform.anchoredPosition;
        // The freeze image is anchored at the bottom-left by Place, so this is in screen pixels:
        // 90% across and 10% up.
        var target = new Vector2(Screen.width * 0.9f, Screen.height * 0.1f);
        t = 0f;
        while (t < 0.45f)
        {
            float f = Mathf.SmoothStep(0f, 1f, t / 0.45f);
            m_freeze.rectTransform.anchoredPosition = Vector2.Lerp(start, target, f);
            m_freeze.rectTransform.localScale = Vector3.one * Mathf.Lerp(1f, 0.08f, f);
            m_freeze.color = new Color(1f, 1f, 1f, 1f - f * 0.6f);
            yield return null;
            t += Time.deltaTime;
        }

        m_freeze.gameObject.SetActive(false);
        m_freeze.rectTransform.anchoredPosition = Vector2.zero;
        m_frost.color = new Color(1f, 1f, 1f, 0f);
        Play("vm_bookPlace1", 0.5f);
        m_busy = false;
    }

    /// <summary>The glass in screen pixels: centred, 4:3 or 3:4 (bottom-left origin).</summary>
    private Rect WindowPixels(bool tall)
    {
        float sw = Screen.width;
        float sh = Screen.height;
        // Fits within 74% of the height and 78% of the width.
        float ar = tall ? 3f / 4f : 4f / 3f;
        // Example on 1920x1080, landscape: min(799.2, 1497.6/1.333 = 1123.2) gives a height of
        // 799.2 and a width of 1065.6.
        float h = Mathf.Min(sh * 0.74f, sw * 0.78f / ar);
        float w = h * ar;
        return new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
    }

    // ------------------------------------------------------------------ sync

    private void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == m_rpcFor)
        {
            return;
        }
        m_rpcFor = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3>("VolvaMirror_Snap", (sender, pos) =>
        {
            // The sender already played its own effect, so it skips its own broadcast.
            if (Player.m_localPlayer && sender == ZNet.GetUID())
            {
                return;
            }
            Assets.PlayVanillaFx(new[] { "sfx_build_hammer_crystal" }, pos);
            Assets.PlayVanillaFx(new[] { "fx_iceshard_hit", "fx_DvergerMage_Ice_hit" }, pos);
        });
    }

    private static void Broadcast(Vector3 pos)
    {
        if (ZRoutedRpc.instance != null)
        {
            // Target 0 addresses every peer, the sender included.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VolvaMirror_Snap", pos);
        }
    }

    private void Play(string clip, float vol)
    {
        var c = Assets.Sound(clip);
        if (c && m_audio)
        {
            m_audio.PlayOneShot(c, vol * Plugin.Volume.Value);
        }
    }

    // ------------------------------------------------------------------ UI

    private Canvas m_canvas;
    private RectTransform m_root;
    private RectTransform m_window;
    private Image m_frost;
    private Image m_flash;
    private Image m_glint;
    private RawImage m_mist;
    private RawImage m_freeze;
    private Texture2D m_mistTex;
    private string m_mistKey;
    private float m_nextGlint;
    private Text m_hint;
    private Text m_count;
    private Text m_zoom;
    private Text m_mode;
    private AudioSource m_audio;
    private readonly Image[] m_runes = new Image[4];
    private float m_glintT = -1f;

    private void BuildUI()
    {
        if (m_canvas)
        {
            return;
        }

        var obj = new GameObject("VolvaMirrorUI");
        // The UI survives scene loads and is built only once (see the check above).
        DontDestroyOnLoad(obj);
        m_canvas = obj.AddComponent<Canvas>();
        m_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        m_canvas.sortingOrder = 40;
        m_audio = obj.AddComponent<AudioSource>();
        m_audio.playOnAwake = false;
        // A 2D source, so UI sounds play at full level wherever the listener is.
        m_audio.spatialBlend = 0f;
        Assets.SetMixer(m_audio);
        m_root = (RectTransform)obj.transform;

        // Full-screen backdrop around the glass.
        m_mist = new GameObject("mist", typeof(RectTransform)).AddComponent<RawImage>();
        m_mist.rectTransform.SetParent(m_root, false);
        m_mist.raycastTarget = false;

        // The glass. Its mask clips the overlays inside it.
        m_window = new GameObject("window", typeof(RectTransform)).GetComponent<RectTransform>();
        m_window.SetParent(m_root, false);
        m_window.gameObject.AddComponent<RectMask2D>();
        // One light sweep across it every so often, like a reflection in polished metal.
        var glintTex = GlassArt.Glint();
        m_glint = MakeImage("glint", Sprite.Create(glintTex,
            new Rect(0, 0, glintTex.width, glintTex.height), new Vector2(0.5f, 0.5f)),
            new Color(1f, 1f, 1f, 0f), m_window);

        // The sprite rect assumes the frost texture is at least 512x512.
        m_frost = MakeImage("frost", Sprite.Create(Assets.FrostTexture(), new Rect(0, 0, 512, 512),
            new Vector2(0.5f, 0.5f)), new Color(1f, 1f, 1f, 0f), m_window);
        m_flash = MakeImage("flash", null, new Color(1f, 1f, 1f, 0f), m_window);
        Stretch(m_frost.rectTransform);
        Stretch(m_flash.rectTransform);

        // Runes at the glass's four corners, each pulsing on its own beat.
        var runeTex = GlassArt.Rune();
        var rune = Sprite.Create(runeTex, new Rect(0, 0, runeTex.width, runeTex.height), new Vector2(0.5f, 0.5f));
        for (int i = 0; i < 4; i++)
        {
            m_runes[i] = MakeImage("rune" + i, rune, Color.white);
        }

        // This is created after the window and outside its mask, so it draws above the glass and
        // is not clipped while it shrinks toward the corner.
        m_freeze = new GameObject("freeze", typeof(RectTransform)).AddComponent<RawImage>();
        m_freeze.rectTransform.SetParent(m_root, false);
        m_freeze.gameObject.SetActive(false);

        m_count = MakeText("count", TextAnchor.UpperLeft);
        m_zoom = MakeText("zoom", TextAnchor.UpperRight);
        m_mode = MakeText("mode", TextAnchor.UpperCenter);
        m_hint = MakeText("hint", TextAnchor.LowerCenter);
        m_canvas.enabled = false;
    }

    private Image MakeImage(string name, Sprite s, Color c, Transform parent = null)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        obj.transform.SetParent(parent ? parent : m_root, false);
        var img = obj.AddComponent<Image>();
        img.sprite = s;
        img.color = c;
        img.raycastTarget = false;
        return img;
    }

    private static void Stretch(RectTransform r)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
    }

    private Text MakeText(string name, TextAnchor a)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        obj.transform.SetParent(m_root, false);
        var t = obj.AddComponent<Text>();
        t.font = GUIManager.Instance.AveriaSerifBold;
        t.alignment = a;
        t.color = new Color(0.95f, 0.88f, 0.7f);
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        var o = obj.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.85f);
        o.effectDistance = new Vector2(1.5f, -1.5f);
        return t;
    }

    private void Layout()
    {
        if (!m_canvas)
        {
            return;
        }
        float sw = Screen.width;
        float sh = Screen.height;
        var win = WindowPixels(m_tall);

        // Ease in: the glass settles from slightly enlarged.
        m_enterT += Time.deltaTime;
        float entered = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(m_enterT / 0.25f));
        float opening = Mathf.Lerp(1.06f, 1f, entered);

        // The glass itself, cut to the same window the player looks through.
        Place(m_window, win.center, win.size, 0f);
        m_window.localScale = Vector3.one * opening;

        // The backdrop, rebuilt whenever the screen size or the window's shape changes.
        string key = sw + "x" + sh + (m_tall ? "T" : "W");
        if (key != m_mistKey)
        {
            if (m_mistTex)
            {
                Destroy(m_mistTex);
            }
            m_mistTex = GlassArt.Mist((int)sw, (int)sh, win);
            m_mist.texture = m_mistTex;
            m_mistKey = key;
        }
        Place(m_mist.rectTransform, new Vector2(sw / 2f, sh / 2f), new Vector2(sw, sh), 0f);
        m_mist.color = new Color(1f, 1f, 1f, entered);

        // The corner marks, just outside the glass.
        float reach = sh * 0.05f;
        for (int i = 0; i < 4; i++)
        {
            // Bit 0 picks left or right and bit 1 picks bottom or top: 0 is bottom-left, 3 is
            // top-right. Bottom runes are turned 180°.
            float x = (i & 1) == 0 ? win.xMin - reach * 0.45f : win.xMax + reach * 0.45f;
            float y = (i & 2) == 0 ? win.yMin - reach * 0.45f : win.yMax + reach * 0.45f;
            Place(m_runes[i].rectTransform, new Vector2(x, y), new Vector2(reach, reach), (i & 2) == 0 ? 180 : 0);
            // A 1.3 rad phase step per rune keeps the four out of step.
            float wink = 0.65f + 0.35f * Mathf.Sin(Time.time * 2f + i * 1.3f);
            m_runes[i].color = new Color(1f, 1f, 1f, wink * entered);
        }

        // The sweep: most of the time not at all, then once over the glass and away.
        if (m_glintT < 0f && Time.time > m_nextGlint)
        {
            m_glintT = 0f;
            // The next sweep is scheduled 4–7 s after this one starts. Each sweep lasts 1.1 s, and
            // its alpha peaks halfway.
            m_nextGlint = Time.time + Random.Range(4f, 7f);
        }
        if (m_glintT >= 0f)
        {
            m_glintT += Time.deltaTime;
            float f = m_glintT / 1.1f;
            var gr = m_glint.rectTransform;
            // Anchored at the centre, so that sizeDelta sets the size of the sweep.
            gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 0.5f);
            gr.sizeDelta = new Vector2(win.width * 0.35f, (win.width + win.height) * 1.6f);
            gr.anchoredPosition = new Vector2(Mathf.Lerp(-win.width * 0.9f, win.width * 0.9f, f), 0f);
            gr.localEulerAngles = new Vector3(0f, 0f, -25f);
            m_glint.color = new Color(1f, 1f, 1f, Mathf.Sin(Mathf.Clamp01(f) * Mathf.PI));
            if (f >= 1f)
            {
                m_glintT = -1f;
                m_glint.color = new Color(1f, 1f, 1f, 0f);
            }
        }

        // While busy the freeze image is left alone, so the shrink animation is not overwritten
        // each frame.
        if (!m_busy)
        {
            Place(m_freeze.rectTransform, win.center, win.size, 0f);
        }

        // 22 px at 1080 lines, scaled by height: 720 lines gives 15.
        int fs = Mathf.RoundToInt(sh / 1080f * 22f);
        float pad = sh * 0.012f;
        // The caption row sits above the glass, clear of the corner runes.
        float lowRow = win.yMax + reach * 0.2f + pad;
        var held = Mirror.Equipped(Player.m_localPlayer);
        m_count.fontSize = m_zoom.fontSize = m_mode.fontSize = fs;
        m_hint.fontSize = Mathf.RoundToInt(fs * 0.9f);
        m_count.text = Localization.instance.Localize("$vm_mirror_count " + Mirror.Shots(held).Count + "/" + Mirror.Capacity);
        m_zoom.text = "x" + (55f / Fov).ToString("0.0");
        m_mode.text = Localization.instance.Localize(Selfie ? "<color=#9FE8E0>$vm_selfie</color>" : "");
        Place(m_count.rectTransform, new Vector2(win.xMin + reach, lowRow), new Vector2(400, fs * 1.6f), 0, new Vector2(0, 0));
        Place(m_zoom.rectTransform, new Vector2(win.xMax - reach, lowRow), new Vector2(400, fs * 1.6f), 0, new Vector2(1, 0));
        Place(m_mode.rectTransform, new Vector2(win.center.x, lowRow), new Vector2(600, fs * 1.6f), 0, new Vector2(0.5f, 0));

        float hintLow = win.yMin - reach * 0.2f - pad;
        m_hint.text = Localization.instance.Localize("$vm_hint_snap   ·   $vm_hint_zoom   ·   $vm_hint_selfie   ·   ["
                      + Plugin.TurnKey.Value + "] $vm_hint_turn   ·   $vm_hint_close");
        Place(m_hint.rectTransform, new Vector2(sw / 2f, hintLow), new Vector2(sw, fs * 1.6f), 0, new Vector2(0.5f, 1f));
    }

    /// <summary>
    /// Places an element in screen pixels, measured from the bottom-left corner. The element is pivoted at its
    /// centre unless another pivot is given.
    /// </summary>
    private static void Place(RectTransform r, Vector2 center, Vector2 size, float rot, Vector2? pivot = null)
    {
        // With anchors at the bottom-left of the full-screen root, anchoredPosition is the screen
        // pixel position.
        r.anchorMin = r.anchorMax = Vector2.zero;
        r.pivot = pivot ?? new Vector2(0.5f, 0.5f);
        r.anchoredPosition = center;
        r.sizeDelta = size;
        r.localEulerAngles = new Vector3(0f, 0f, rot);
    }
}

// Stand-in for Unity's UI: Canvas, Font and text enums (UnityEngine), the uGUI components
// (UnityEngine.UI) and UnityEvent (UnityEngine.Events). Nothing is drawn: the components only hold
// what the plug-in sets, so the host can read it back (texts, colours, buttons and their listeners).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleCenter, LowerCenter }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>The root of a UI tree. It holds its settings; the host decides what is shown.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    /// <summary>A font known only by its name.</summary>
    public class Font : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of callbacks. Invoke calls them in the order added, on a snapshot of the list,
    /// so a callback may add listeners safely.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) m_calls.Add(call); }

        public void Invoke()
        {
            foreach (var call in m_calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Anything drawn on a canvas. Lives on an object whose Transform is a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
    }

    /// <summary>A drop shadow behind a graphic; Outline draws it on all four sides.</summary>
    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>Clips the graphics under it to its rectangle.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : Behaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A clickable control. The host clicks it by calling onClick.Invoke() when it is
    /// interactable.</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A copy made by Instantiate starts without the original's listeners, which were added in code.
        protected internal override void AfterClone() { onClick = new ButtonClickedEvent(); }
    }
}

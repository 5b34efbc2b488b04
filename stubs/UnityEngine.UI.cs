// Stand-in for Unity's UI (UnityEngine.UI and the canvas types), TextMeshPro, the Input System
// and LeanTween: plain components that keep the values the plug-in sets, and input state that a
// host or test can press. Not the real packages' code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Anchors, size and offsets are stored separately here; in Unity, setting offsetMin or
        /// offsetMax changes sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class CanvasScaler : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
    public class RectMask2D : Behaviour { }

    public class LayoutGroup : Behaviour { }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public bool childControlHeight { get; set; }
        public bool childControlWidth { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Left = 513, Right = 516 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        /// <summary>A button whose pressed state the host sets.</summary>
        public class ButtonControl
        {
            public bool isPressed { get; set; }
            }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        public Controls.ButtonControl spaceKey { get; } = new Controls.ButtonControl();
    }

    public class Gamepad
    {
        public static Gamepad current { get; set; } = new Gamepad();
        public Controls.ButtonControl buttonSouth { get; } = new Controls.ButtonControl();
    }

    public class InputActionMap
    {
        /// <summary>
        /// Starts enabled in this stub; in the Input System a new action map is disabled until
        /// Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;
        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
    }
}

/// <summary>Stand-in for LeanTween: keeps the tweens started on each object so they can be cancelled.</summary>
public static class LeanTween
{
    /// <summary>
    /// Only counts Start calls per object and animates nothing; cancel drops an object's count back
    /// to zero.
    /// </summary>
    private static readonly Dictionary<UnityEngine.GameObject, int> Running = new Dictionary<UnityEngine.GameObject, int>();

    public static int Tweens(UnityEngine.GameObject gameObject) => Running.TryGetValue(gameObject, out int n) ? n : 0;

    public static void Start(UnityEngine.GameObject gameObject) => Running[gameObject] = Tweens(gameObject) + 1;

    public static void cancel(UnityEngine.GameObject gameObject) => Running.Remove(gameObject);
}

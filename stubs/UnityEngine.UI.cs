// Stand-in for Unity's UI modules (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems,
// UnityEngine.SceneManagement) and TextMeshPro (TMPro): the components and values the code sets; layout and
// rendering are not computed.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }

        /// <summary>
        /// Instantiate uses this to give a copied component its own event holding every listener,
        /// including ones added with AddListener; Unity carries only persistent listeners over to a
        /// clone.
        /// </summary>
        internal UnityEvent Copy()
        {
            var copy = (UnityEvent)System.Activator.CreateInstance(GetType());
            copy.listeners.AddRange(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        void OnEnable() => current = this;
        /// <summary>
        /// Does nothing here; Unity's EventSystem records the object as selected and sends deselect
        /// and select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool fillCenter;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }
        ButtonClickedEvent _onClick = new();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content;
        public RectTransform viewport;
        public Scrollbar verticalScrollbar;
        public bool vertical, horizontal;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public MovementType movementType;
        public float elasticity, scrollSensitivity;
        /// <summary>
        /// A plain value here; in Unity setting normalizedPosition scrolls the content.
        /// </summary>
        public Vector2 normalizedPosition;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new();
        public TextAnchor childAlignment;
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandHeight, childForceExpandWidth, childControlWidth, childControlHeight;
    }

    public class GridLayoutGroup : LayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here; Unity recomputes the layout under layoutRoot at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public bool autoSizeTextContainer;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

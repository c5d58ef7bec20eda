// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems,
// RectTransform, Canvas, CanvasGroup, CanvasRenderer) and TextMesh Pro (TMPro): controls keep their
// values and fire their events as Unity does (onClick, onValueChanged, onEndEdit; the
// SetXWithoutNotify calls don't fire). Nothing is drawn; the player's `show` reads them.
// Unity.VectorGraphics' SVGImage is a graphic that keeps its sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // The anchored position is kept as the local position, as it is when the anchors meet
        // at the parent's pivot.
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        /// <summary>
        /// Only sizeDelta sets the size here, whereas in Unity anchors that lie apart add the span
        /// of the parent between them, so a stretched element's rect differs.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public Camera worldCamera;
        public float scaleFactor = 1f;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class CanvasRenderer : Component
    {
        [SerializeField] float m_alpha = 1f;
        public void SetAlpha(float alpha) => m_alpha = alpha;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Listeners added at run time, and persistent ones that the scene wires (a target object and
    /// the name of its public handler); Instantiate copies the persistent ones with the clone's
    /// targets.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<(Object target, string method, object[] args)> m_persistent = new List<(Object, string, object[])>();

        /// <summary>The scene's wiring: calls target.method with the event's arguments, or the given ones.</summary>
        public void AddPersistentListener(Object target, string method, params object[] args) => m_persistent.Add((target, method, args));
        public int GetPersistentEventCount() => m_persistent.Count;
        public Object GetPersistentTarget(int index) => m_persistent[index].target;
        public string GetPersistentMethodName(int index) => m_persistent[index].method;

        protected void InvokePersistent(object[] event_args)
        {
            foreach (var (target, method, args) in m_persistent.ToList())
            {
                if (Object.IsNull(target)) continue;
                var m = target.GetType().GetMethods().Where(x => x.Name == method)
                    .OrderByDescending(x => x.GetParameters().Length == (args?.Length > 0 ? args.Length : event_args.Length)).First();
                var ps = m.GetParameters();
                var values = args?.Length > 0 ? args : ps.Length == 0 ? null : event_args.Take(ps.Length).ToArray();
                m.Invoke(target, values?.Select((v, i) => v is IConvertible && !ps[i].ParameterType.IsInstanceOfType(v) ? Convert.ChangeType(v, ps[i].ParameterType) : v).ToArray());
            }
        }

        internal UnityEventBase CloneWith(Func<Object, Object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.m_persistent = m_persistent.Select(p => (remap(p.target), p.method, p.args?.Select(a => a is Object o ? remap(o) : a).ToArray())).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var c in m_calls.ToList()) c();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var c in m_calls.ToList()) c(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public Vector2 delta;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => Object.FindObjectOfType<EventSystem>();
        /// <summary>
        /// Nothing in this stub sets this, so it stays null, whereas Unity tracks the selected
        /// object.
        /// </summary>
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Always false in this stub, whereas Unity raycasts the pointer against the UI.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        public bool raycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material ??= new Material(); set => m_Material = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    public class GraphicRaycaster : UIBehaviour { }

    /// <summary>
    /// Its settings change nothing here, whereas in Unity the scaler sets the canvas's scale factor
    /// from them.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        /// <summary>As in Unity: a control is usable only if it and every CanvasGroup above it allow it.</summary>
        public bool IsInteractable() => m_Interactable && GetComponentsInParent<CanvasGroup>().All(g => g.interactable) && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        /// <summary>A press, as the event system gives it: only an interactable, active button fires.</summary>
        public void OnPointerClick(PointerEventData e) { if (IsInteractable()) m_OnClick.Invoke(); }
        /// <summary>
        /// Passes no pointer data, and OnPointerClick here doesn't look at it, so a click by any
        /// button fires, whereas Unity's button acts only on a left-button click.
        /// </summary>
        public void Press() => OnPointerClick(null);
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public ToggleGroup group;
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                // There is no allowSwitchOff rule here, so a grouped toggle may turn off and leave
                // its group with none on, whereas Unity refuses that when the group doesn't allow
                // switch-off.
                if (m_IsOn == value) return;
                m_IsOn = value;
                if (value && group != null) group.NotifyToggleOn(this);
                onValueChanged.Invoke(value);
            }
        }
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class ToggleGroup : UIBehaviour
    {
        internal void NotifyToggleOn(Toggle on)
        {
            // Inactive toggles of the group are turned off too, whereas Unity's group acts only on
            // the toggles registered with it, which are the active, enabled ones.
            foreach (var t in FindObjectsOfType<Toggle>(true).Where(t => t.group == this && t != on)) t.isOn = false;
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_Value;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        float Clamp(float v) { v = Mathf.Clamp(v, minValue, maxValue); return wholeNumbers ? Mathf.Round(v) : v; }
        public float value
        {
            get => m_Value;
            set
            {
                var v = Clamp(value);
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
        public void SetValueWithoutNotify(float v) => m_Value = Clamp(v);
    }

    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        Vector2 m_normalized = new Vector2(0, 1);
        /// <summary>
        /// Only stores and reports the value, whereas Unity also moves the content to match it.
        /// </summary>
        public Vector2 normalizedPosition { get => m_normalized; set { m_normalized = value; onValueChanged.Invoke(value); } }
    }
}

namespace Unity.VectorGraphics
{
    public class SVGImage : UnityEngine.UI.MaskableGraphic
    {
        public UnityEngine.Sprite sprite;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { public int sortingOrder; }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        public int characterLimit;
        public TMP_Text textComponent;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == m_Text) return;
                m_Text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
        public void SetTextWithoutNotify(string value) { m_Text = value ?? ""; if (textComponent != null) textComponent.text = m_Text; }
        /// <summary>What a user's typing ends with: the new text, then the end of the edit.</summary>
        public void Type(string value)
        {
            text = value;
            onEndEdit.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        [SerializeField] int m_Value;
        public DropdownEvent onValueChanged = new DropdownEvent();
        /// <summary>
        /// Any index is kept, since there is no option list, whereas Unity clamps the value to the
        /// range of its options.
        /// </summary>
        public int value { get => m_Value; set { if (m_Value == value) return; m_Value = value; onValueChanged.Invoke(value); } }
    }
}

// Stand-in for Unity's modules: legacy Input, the Input System package, navigation (answers
// plainly: a straight path, a sample at the given point), uGUI, TextMeshPro, scenes, audio mixer
// and events. Input state is set by the caller (a test, or the example).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4 }

    /// <summary>Legacy input. Press/Release are the stand-in's own setters for callers.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pendingUp = new HashSet<KeyCode>();

        public static void Press(KeyCode key) { if (held.Add(key)) pendingDown.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) pendingUp.Add(key); }
        public static void ReleaseAll() { foreach (KeyCode k in held.ToArray()) Release(k); }

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            down.UnionWith(pendingDown); up.UnionWith(pendingUp);
            pendingDown.Clear(); pendingUp.Clear();
            InputSystem.InputControl.BeginFrame();
        }
        internal static void EndFrame() { }

    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock }

    public class InputControl
    {
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();
        internal static void BeginFrame() { foreach (var b in All) b.Roll(); }
    }

    /// <summary>A button whose state a caller sets with Press/Release; "this frame" means the next stepped frame.</summary>
    public class ButtonControl : InputControl
    {
        private bool pressed, pendingDown, pendingUp, downNow, upNow;
        public ButtonControl() { All.Add(this); }
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => downNow;
        public float ReadValue() => pressed ? 1f : 0f;
        public void Press() { if (!pressed) { pressed = true; pendingDown = true; } }
        public void Release() { if (pressed) { pressed = false; pendingUp = true; } }
        internal void Roll() { downNow = pendingDown; upNow = pendingUp; pendingDown = pendingUp = false; }
    }
    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        public Vector2 Value { get; set; }
        public Vector2 ReadValue() => Value;
    }

    public class InputDevice : InputControl { }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; set; } = new Keyboard();
        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out KeyControl k)) keys[key] = k = new KeyControl(); return k; } }
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class InputAction
    {
        /// <summary>What an action's callback receives; Value is set by the caller.</summary>
        public struct CallbackContext
        {
            public float Value { get; set; }
            public T ReadValue<T>() where T : struct => (T)(object)Value;
        }

        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public ButtonControl Control { get; } = new ButtonControl();
        public bool IsPressed() => Control.isPressed;
        public T ReadValue<T>() where T : struct => (T)(object)Control.ReadValue();
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (!actions.TryGetValue(actionNameOrId, out InputAction a)) actions[actionNameOrId] = a = new InputAction(actionNameOrId);
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
        public int mask { get; set; }
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => points;
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>No baked mesh: every point is on the mesh and every path is a straight line.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true, mask = 1 };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = targetPosition }; return false; }
    }

    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }
        public float speed { get; set; } = 3.5f;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool isOnNavMesh { get; set; } = true;
        public int areaMask { get; set; } = -1;
        public Vector3 velocity { get; set; }
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return CalculatePath(target, path);
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
        public void Move(Vector3 offset) => transform.position += offset;
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    // The plugin names this namespace in a using directive and calls nothing in it.
    public class UnityEvent { }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 scrollDelta { get; set; }
        public Vector2 position { get; set; }
    }
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }
    public class UIBehaviour : MonoBehaviour { }
    public interface IEventSystemHandler { }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
    }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get; set; }
        public float size { get; set; }
    }
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public float verticalNormalizedPosition { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        /// <summary>Moves the view by the scroll delta times the sensitivity, as the game's UI would.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            LastScrollAmount = data.scrollDelta.y * scrollSensitivity;
        }
        public float LastScrollAmount { get; private set; }
        public void Rebuild(CanvasUpdate executing) { }
    }
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
    public class LayoutGroup : UIBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object
    {
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513, Right = 516, BottomRight = 1028, Bottom = 1026, BottomLeft = 1025 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : UnityEngine.Object { }
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }
}

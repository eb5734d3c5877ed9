// Stand-in for Unity's modules: the Input System package, navigation (answers
// plainly: a straight path, a sample at the given point), uGUI, TextMeshPro, scenes, audio mixer
// and events. Input state is set by the caller (a test, or the example).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum Key { Space, A, C, D, E, Q, S, W, LeftShift, LeftAlt, RightAlt, LeftCtrl, Escape }

    public class InputControl
    {
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();
        /// <summary>
        /// wasPressedThisFrame changes only when BeginFrame runs; the Input System updates it by
        /// itself each frame.
        /// </summary>
        internal static void BeginFrame() { foreach (var b in All) b.Roll(); }
    }

    /// <summary>A button whose state a caller sets with Press/Release; "this frame" means the next stepped frame.</summary>
    public class ButtonControl : InputControl
    {
        private bool pressed, pendingDown, downNow;
        public ButtonControl() { All.Add(this); }
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => downNow;
        public float ReadValue() => pressed ? 1f : 0f;
        public void Press() { if (!pressed) { pressed = true; pendingDown = true; } }
        public void Release() => pressed = false;
        internal void Roll() { downNow = pendingDown; pendingDown = false; }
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
        /// <summary>
        /// Starts as a keyboard the caller may replace; in the Input System current is null while
        /// no keyboard is connected.
        /// </summary>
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
        /// <summary>
        /// Any T but float throws InvalidCastException here; the Input System also reads Vector2
        /// and other value types.
        /// </summary>
        public T ReadValue<T>() where T : struct => (T)(object)Control.ReadValue();
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();
        /// <summary>
        /// Creates an action for any unknown name and ignores throwIfNotFound; the Input System
        /// returns null, or throws if throwIfNotFound is true.
        /// </summary>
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
    public enum NavMeshObstacleShape { Box }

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
            return true;
        }
        /// <summary>
        /// Always false, as if nothing blocked the ray; Unity returns true when the ray stops at a
        /// mesh edge.
        /// </summary>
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
        /// <summary>
        /// Nothing moves the agent in this stub, unlike Unity, where the agent travels along its
        /// path each frame.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return CalculatePath(target, path);
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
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
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 scrollDelta { get; set; }
        public Vector2 position { get; set; }
    }
    public class EventSystem : MonoBehaviour { }
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public enum CanvasUpdate { PostLayout }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get; set; }
        public float size { get; set; }
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent }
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
            // Only records the amount; content and verticalNormalizedPosition stay unchanged,
            // unlike uGUI, where scrolling moves the content.
            LastScrollAmount = data.scrollDelta.y * scrollSensitivity;
        }
        public float LastScrollAmount { get; private set; }
        public void Rebuild(CanvasUpdate executing) { }
    }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty body: no layout is recalculated, unlike uGUI, which rebuilds the layout under
        /// layoutRoot at once.
        /// </summary>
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
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }
}

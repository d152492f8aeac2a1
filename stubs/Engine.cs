// Stand-in for the Unity engine core: objects and their null rules, the scene, transforms, the
// maths types and the frame loop that the example and the tests drive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder(int order) : Attribute { public int order { get; } = order; }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        // A destroyed object is false and equal to null, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This stub removes the object at once, unlike Unity, which waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.Remove(); }
        internal virtual void Remove() => destroyed = true;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = original.Clone(parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            GameObject.all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        private readonly bool inScene;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new(inScene && !destroyed);

        public GameObject(string name) : this(name, true) { }

        // Objects outside the scene are assets, such as the prefabs of an AssetBundle.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (inScene) all.Add(this);
        }

        /// <summary>
        /// This stub only sets the flag and sends no OnEnable or OnDisable, unlike Unity, which
        /// sends them to enabled behaviours when activeInHierarchy changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            if (inScene && component is Behaviour behaviour)
            {
                // A component whose Awake throws is logged and switched off, as the loader does.
                if (!PlayerLoop.Send(behaviour, "Awake")) behaviour.enabled = false;
                else if (behaviour.enabled && activeInHierarchy) PlayerLoop.Send(behaviour, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in components.Where(c => c is not Transform)) copy.Attach(component.Copy());
            foreach (var child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void Remove()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.Remove();
            foreach (var component in components.ToList()) component.Remove();
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Fields are copied shallowly here, so a clone shares lists and events with its original,
        /// unlike Unity's Instantiate, which copies serialised fields and points references inside
        /// the copied hierarchy at the copies.
        /// </summary>
        internal Component Copy() => (Component)MemberwiseClone();

        internal override void Remove()
        {
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) PlayerLoop.Send(b, "OnDisable");
            if (this is Behaviour) PlayerLoop.Send(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 position { get => parent ? parent.TransformPoint(localPosition) : localPosition; set => localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => parent ? parent.rotation * localRotation : localRotation; set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t; t = t.parent) if (t == ancestor) return true;
            return false;
        }

        /// <summary>
        /// This stub sends no OnTransformParentChanged to the moved transform, unlike Unity, which
        /// does.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (oldPosition, oldRotation, oldParent) = (position, rotation, parentTransform);
            oldParent?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (oldPosition, oldRotation);
            foreach (var t in new[] { oldParent, newParent })
                if (t && t.gameObject.activeInHierarchy)
                    foreach (var b in t.gameObject.components.OfType<Behaviour>().ToList()) if (b.enabled) PlayerLoop.Send(b, "OnTransformChildrenChanged");
        }
    }

    namespace SceneManagement
    {
        public readonly struct Scene(bool valid) { public bool IsValid() => valid; }
    }

    public static class Time
    {
        public static float unscaledTime, deltaTime;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed in this stub, unlike Unity, which reports the current window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked in this stub, unlike Unity, where lockState starts as None.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    // The frame loop: what the engine does once a frame, driven by the example and the tests.
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        private static readonly Dictionary<Type, int> orders = new();

        /// <summary>
        /// This stub never calls Start, FixedUpdate or any other message, unlike Unity, which calls
        /// Start before a behaviour's first Update.
        /// </summary>
        public static void Frame(float seconds = 1 / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            Call("Update");
            Call("LateUpdate");
            GUI.BeginPass();
            Call("OnGUI");
            GUI.EndPass();
        }

        public static void Run(float seconds)
        {
            for (var t = 0f; t < seconds; t += 1 / 60f) Frame();
        }

        // Destroys every object in the scene, for a fresh start in tests.
        public static void Reset()
        {
            foreach (var g in GameObject.all.ToList()) if (g && !g.transform.parent) Object.Destroy(g);
            GameObject.all.Clear();
            GUI.EndPass();
        }

        private static void Call(string message)
        {
            var behaviours = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .OrderBy(b => Order(b.GetType())).ToList();
            foreach (var b in behaviours) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, message);
        }

        private static int Order(Type type) =>
            orders.TryGetValue(type, out var order) ? order : orders[type] = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        // Calls a message method by name, as the engine does; an exception is logged, not thrown.
        internal static bool Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!methods.TryGetValue(key, out var method))
                for (var type = target.GetType(); method == null && type != null; type = type.BaseType)
                    methods[key] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            try { method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.WriteLine($"[Error  : Unity Log] {e.GetType().Name}: {e.Message}"); return false; }
            return true;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float f, float min, float max) => Math.Clamp(f, min, max);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        /// <summary>
        /// Any index other than 0 or 1 reads and writes z in this stub, unlike Unity, which throws
        /// IndexOutOfRangeException.
        /// </summary>
        public float this[int i] { readonly get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public readonly float sqrMagnitude => x * x + y * y + z * z;
        public readonly float magnitude => MathF.Sqrt(sqrMagnitude);
        public readonly Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        /// <summary>
        /// A zero normal divides by zero here, unlike Unity, which returns v unchanged when the
        /// normal's squared length is almost zero.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / normal.sqrMagnitude);
        public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            return v + 2 * Vector3.Cross(u, Vector3.Cross(u, v) + q.w * v);
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * MathF.PI / 360;
            var a = axis.normalized * MathF.Sin(half);
            return new(a.x, a.y, a.z, MathF.Cos(half));
        }
        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        // Yaw and pitch toward forward; the ship's up is the world's up.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up) =>
            Euler(-MathF.Asin(forward.normalized.y) * 180 / MathF.PI, MathF.Atan2(forward.x, forward.z) * 180 / MathF.PI, 0);
    }

    // Translation, rotation and scale, which is all that GUI.matrix is given.
    public readonly struct Matrix4x4(Vector3 translation, Quaternion rotation, Vector3 scale)
    {
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 translation, Quaternion rotation, Vector3 scale) => new(translation, rotation, scale);
        public Vector3 MultiplyPoint(Vector3 point) => translation + rotation * Vector3.Scale(scale, point);
    }

    public struct Color(float r, float g, float b, float a = 1)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1, 1, 1);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
        public readonly Vector2 position => new(x, y);
        public readonly Vector2 center => new(x + width / 2, y + height / 2);
        public readonly bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public class RectOffset(int left, int right, int top, int bottom)
    {
        public int left = left, right = right, top = top, bottom = bottom;
        public RectOffset() : this(0, 0, 0, 0) { }
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center, size = size;
        public readonly Vector3 extents => size * .5f;
        public override readonly string ToString() => $"Center: {center}, Extents: {extents}";
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T>(T arg);

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new();
        public void AddListener(UnityAction<T> listener) => listeners.Add(listener);
        public void Invoke(T arg) { foreach (var listener in listeners.ToList()) listener(arg); }
    }
}

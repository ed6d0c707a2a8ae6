// Stand-in for the Unity engine's core (UnityEngine): objects, the GameObject/Component/Transform
// hierarchy, maths, logging and a plain frame loop. Not the engine; it does the engine's part for
// the members the plug-in calls. Time.Pass is the one stand-in-only call: it lets time go by.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Compares references only, so a destroyed object's Equals(null) is false, unlike the
        /// engine, whose Equals treats it as null just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => id;

        /// <summary>
        /// Returns the bare name, while the engine's ToString adds the object's type in parentheses
        /// after it.
        /// </summary>
        public override string ToString() => name;

        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        /// <summary>
        /// Searches only the Behaviours in the frame loop, so Transforms, renderers and GameObjects
        /// are never found here, unlike the engine, which finds any active loaded object of the
        /// type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Live().Where(b => b.gameObject.activeInHierarchy).OfType<T>().ToArray();

        /// <summary>
        /// Destroys at once, like the engine's DestroyImmediate; the engine's Destroy waits until
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Destroyed();
        }

        internal virtual void Destroyed() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// Copies the whole hierarchy; references inside it point at the copies, others stay.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // The engine also instantiates assets such as materials; here anything but a
            // GameObject or Component throws.
            if (source == null) throw new ArgumentException("Only GameObjects and Components can be instantiated here.");

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyTree(source, map);
            foreach (Object value in map.Values)
                if (value is Component component) Remap(component, map);

            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            copy.ActivateTree();
            return (T)map[original];
        }

        /// <summary>
        /// MemberwiseClone copied every field, so only Object references and arrays of them are
        /// remapped; lists and plain class fields stay shared with the original, unlike the engine,
        /// which copies serialized fields.
        /// </summary>
        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object mappedItem))
                                copy.SetValue(mappedItem, i);
                        field.SetValue(component, copy);
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            bool rect = componentTypes.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in componentTypes)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public bool activeSelf => active;

        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent; the engine also sends OnEnable and OnDisable, which this stub never
        /// calls.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) ActivateTree();
        }

        // Components of a newly active tree get their Awake once, as in the engine.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray()) component.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.ActivateTree();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) Engine.Add(behaviour);
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && c != null);

        public T[] GetComponents<T>() => components.Where(c => c is T && c != null).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = (GameObject)source.CloneObject();
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (Component component in source.components)
            {
                Component clone = (Component)component.CloneObject();
                clone.awake = false;
                clone.started = false;
                clone.Cloned();
                if (clone is Transform transform) copy.transform = transform;
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal override void Destroyed()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (Component component in components.ToArray()) component.Destroyed();
            transform.SetParent(null);
            base.Destroyed();
        }
    }

    public class Component : Object
    {
        internal bool awake;
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Gives a fresh copy its own collections, which the shallow copy shares with the original.
        /// </summary>
        internal virtual void Cloned() { }

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            Engine.Send(this, "Awake");
        }

        internal override void Destroyed()
        {
            if (destroyed) return;
            if (awake) Engine.Send(this, "OnDestroy");
            base.Destroyed();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so setting it sends no OnEnable or OnDisable as the engine's
        /// property does; false only stops Start, Update and LateUpdate in Engine.Frame.
        /// </summary>
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// On an inactive GameObject the engine logs an error and starts nothing; here Step just
        /// marks the coroutine done.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.done = true;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// Fields here, not properties as in the engine, so a single component such as
        /// localPosition.x can be assigned directly.
        /// </summary>
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal override void Cloned() => children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Matrix4x4 world = localToWorldMatrix;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Keeps the world position only; the engine with worldPositionStays also keeps world
            // rotation and scale.
            if (worldPositionStays) position = world.MultiplyPoint3x4(Vector3.zero);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// A field, so sizeDelta.x = ... in StaminaBar compiles and sticks; in the engine sizeDelta
        /// is a property and that assignment does not compile.
        /// </summary>
        public Vector2 sizeDelta;

        /// <summary>
        /// The width is sizeDelta.x alone; in the engine the rect's width also depends on the
        /// anchors.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x };
    }

    public struct Rect
    {
        public float width;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private double wakeTime;
        private int wakeFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready => Time.frameCount >= wakeFrame && Time.now >= wakeTime;

        internal void Step()
        {
            if (done || owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (!routine.MoveNext()) { done = true; return; }
            wakeFrame = Time.frameCount + 1;
            // Only WaitForSeconds delays past the next frame; a yielded Coroutine or IEnumerator
            // resumes after one frame here, whereas the engine waits for it to finish.
            wakeTime = routine.Current is WaitForSeconds wait ? Time.now + wait.seconds : 0;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        private const double FrameLength = 0.1;

        internal static double now;

        public static float time => (float)now;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Stand-in only: lets the given seconds go by in frames of 0.1 s. Each frame runs Start
        /// where due, Update, the coroutines that are due, then LateUpdate.
        /// </summary>
        public static void Pass(float seconds)
        {
            double end = now + seconds;
            while (now < end - 1e-6)
            {
                deltaTime = (float)Math.Min(FrameLength, end - now);
                now += deltaTime;
                frameCount++;
                Engine.Frame();
            }
        }
    }

    internal static class Engine
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Add(Behaviour behaviour) => behaviours.Add(behaviour);

        internal static IEnumerable<Behaviour> Live() => behaviours.Where(b => b != null).ToArray();

        internal static void Frame()
        {
            behaviours.RemoveAll(b => b.destroyed);
            foreach (Behaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (!coroutine.done && coroutine.Ready) coroutine.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (Behaviour behaviour in behaviours.ToArray())
                if (behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
        }

        /// <summary>
        /// Calls an engine message (Awake, Start, Update, ...) by name, private ones included; an
        /// exception is logged and the loop goes on, as in the engine.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Abs(float value) => Math.Abs(value);

        public static float Sqrt(float value) => (float)Math.Sqrt(value);

        public static float Sin(float value) => (float)Math.Sin(value);

        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so max is never returned; the engine's float Range includes
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        internal N.Vector3 Num => new N.Vector3(x, y, z);

        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public float magnitude => Num.Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.Num + b.Num);

        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.Num - b.Num);

        public static Vector3 operator *(Vector3 a, float d) => From(a.Num * d);

        public static Vector3 Cross(Vector3 a, Vector3 b) => From(N.Vector3.Cross(a.Num, b.Num));

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>
        /// A zero vector normalizes to NaN here, so the angle is NaN and fails any comparison; the
        /// engine returns 0 for near-zero vectors.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to) =>
            (float)(Math.Acos(Mathf.Clamp(N.Vector3.Dot(N.Vector3.Normalize(from.Num), N.Vector3.Normalize(to.Num)), -1f, 1f)) * 180.0 / Math.PI);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion { q = N.Quaternion.Inverse(rotation.q) };

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(N.Vector3.Transform(point.Num, rotation.q));
    }

    /// <summary>
    /// Column-vector matrix as in the engine, held transposed in a System.Numerics matrix.
    /// </summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4 { m = N.Matrix4x4.CreateScale(scale.Num) * N.Matrix4x4.CreateFromQuaternion(rotation.q) * N.Matrix4x4.CreateTranslation(position.Num) };

        public Matrix4x4 inverse
        {
            get
            {
                N.Matrix4x4.Invert(m, out N.Matrix4x4 result);
                return new Matrix4x4 { m = result };
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.Num, m));
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}

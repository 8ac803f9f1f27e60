// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// behaviours and transforms, with the engine's lifetime rules (Awake when active, destroyed
// objects equal to null). Unity itself is not on these machines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private int _id;
        private string _name = string.Empty;
        internal bool destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            _id = ++_nextId;
            destroyed = false;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        internal virtual void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        internal Object CloneMembers() => (Object)MemberwiseClone();

        /// <summary>A game object goes with its children and components; a component alone.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, so the object compares equal to null straight
            // after the call; Unity destroys it at the end of the frame.
            if (obj == null || obj is Transform) return;
            if (obj is Component component) component.gameObject?.components.Remove(component);
            obj.MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Any object is accepted here and its root is marked, while Unity keeps only root
            // objects and warns about the others.
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject == null) return;
            var root = gameObject.transform;
            while (root.parent != null) root = root.parent;
            root.gameObject.keepOnLoad = true;
        }

        /// <summary>Clones the object with its children and components (field values copied).</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var clone = original.CloneTree(parent, instantiateInWorldSpace);
            clone.name = original.name + "(Clone)";
            clone.WakeTree();
            return clone;
        }

        /// <summary>The components of the given type on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(item => item is Component c && c.gameObject != null && c.gameObject.activeInHierarchy).ToArray();

        private static bool IsNull(Object obj) => obj is null || obj.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && IsNull(this);
        public override int GetHashCode() => _id;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal bool keepOnLoad;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform { get; }
        public bool activeInHierarchy =>
            !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene =>
            keepOnLoad ? new SceneManagement.Scene("DontDestroyOnLoad") : SceneManagement.SceneManager.GetActiveScene();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject(type.ToString());
            // This cube's mesh has only its eight corner vertices and no triangles, and its
            // renderer has no material, unlike Unity's primitive.
            var mesh = new Mesh { name = "Cube" };
            var corners = new List<Vector3>();
            for (var i = 0; i < 8; i++)
                corners.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            mesh.vertices = corners.ToArray();
            mesh.RecalculateBounds();
            cube.AddComponent<MeshFilter>().sharedMesh = mesh;
            cube.AddComponent<MeshRenderer>();
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        /// <summary>Awake runs at once when the object is active in the hierarchy, else on activation.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach(typeof(T));
            if (activeInHierarchy) component.Wake();
            return component;
        }

        private Component Attach(Type type)
        {
            var previous = Component.pendingOwner;
            Component.pendingOwner = this;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                components.Add(component);
                return component;
            }
            finally { Component.pendingOwner = previous; }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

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

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            WakeTree();
        }

        /// <summary>Calls Awake on the components not yet woken of every object active in the hierarchy.</summary>
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var component in components.ToArray()) component.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeTree();
        }

        internal override void MarkDestroyed()
        {
            transform.SetParent(null, false);
            DestroyTree();
        }

        private void DestroyTree()
        {
            base.MarkDestroyed();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var component in components) if (!component.destroyed) component.MarkDestroyed();
        }

        internal GameObject CloneTree(Transform parent, bool worldSpace)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            copy.transform.SetParent(parent, false);
            if (worldSpace)
            {
                copy.transform.position = transform.position;
                copy.transform.rotation = transform.rotation;
            }
            else
            {
                copy.transform.localPosition = transform.localPosition;
                copy.transform.localRotation = transform.localRotation;
            }
            copy.transform.localScale = transform.localScale;
            foreach (var component in components.Where(item => !(item is Transform)))
            {
                // Fields are copied shallowly here: a list or array is shared with the original,
                // and references to objects inside the copied tree still point at the originals,
                // whereas Unity copies serialized lists and remaps such references to the clones.
                var cloned = (Component)component.CloneMembers();
                cloned.Register();
                cloned.gameObject = copy;
                if (cloned is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = false;
                copy.components.Add(cloned);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject pendingOwner;

        protected Component() { gameObject = pendingOwner; }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Wake() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal override void Wake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Send(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            var scale = lossyScale;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (newParent != null) gameObject.WakeTree();
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }
}

// Stand-in for the Unity engine's object model: objects with Unity's null rule, game objects and
// their components, transforms, cameras and Resources. One scene, never unloaded; a transform's
// position is in world space and does not follow its parent.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>
    /// Every object joins the static Live list when it is constructed and leaves it when destroyed,
    /// and Camera.main, Resources and the engine's frame loop all search that list. Destroy acts at
    /// once here, while Unity defers it to the end of the frame.
    /// </summary>
    public enum HideFlags { None, HideAndDontSave }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj._destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                // Only the object's own components are destroyed here. Unity also destroys the
                // child game objects under its transform.
                go.Components.ForEach(Destroy);
            }
        }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Unity's rule: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            var aGone = a is null || a._destroyed;
            var bGone = b is null || b._destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => _active && this != null && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>Creates the component and calls its Awake. An injected type (one with the IntPtr
        /// constructor) must have been registered with ClassInjector first.</summary>
        public T AddComponent<T>() where T : Component
        {
            var injected = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            if (injected != null && !ClassInjector.Registered.Contains(typeof(T)))
            {
                throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            }
            var component = injected != null ? (T)injected.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            component.gameObject = this;
            if (component is Transform replacement)
            {
                replacement.parent = transform.parent;
                transform = replacement;
            }
            Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Transform parent { get; set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        /// <summary>The constructor that types injected into IL2CPP are created through.</summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class ScriptableObject : Object { }

    public enum CameraClearFlags { Skybox, SolidColor }

    public class Camera : Behaviour
    {
        private const float FieldOfView = 60f;

        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Perspective projection onto the screen in pixels from the bottom left; z is the
        /// depth in front of the camera, negative behind it.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var r = transform.rotation;
            var local = new Quaternion(-r.x, -r.y, -r.z, r.w) * (position - transform.position);
            // The field of view is fixed at 60 degrees in this stub, while Unity's Camera has a
            // settable fieldOfView.
            var focal = Screen.height * 0.5f / MathF.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + local.x * focal / local.z, Screen.height * 0.5f + local.y * focal / local.z, local.z);
        }
    }

    public static class Resources
    {
        /// <summary>The live object of type T named like the path's last part.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var name = path.Substring(path.LastIndexOf('/') + 1);
            return Object.Live.OfType<T>().FirstOrDefault(o => o.name == name);
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

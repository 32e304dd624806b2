// Stand-in for the Unity engine parts the plug-in and the game use: vectors, scene objects and
// components, box colliders and OverlapSphere, a perspective camera, the cursor, the mouse (old
// Input and the Input System), time, and Netcode's NetworkObject.
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public class Object : Il2CppObjectBase
    {
        public string name = "";

        /// <summary>The first live component of the type, or null.</summary>
        public static Object? FindAnyObjectByType(Il2CppSystem.Type type) =>
            GameObject.LiveComponents.FirstOrDefault(type.ManagedType.IsInstanceOfType);

        /// <summary>Keeps the object when a new scene is loaded.</summary>
        public static void DontDestroyOnLoad(GameObject target) => target.KeptOnLoad = true;
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every object of the scene, in the order they were made.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        /// <summary>The components of every live object, taken before any of them runs.</summary>
        internal static IEnumerable<Component> LiveComponents => Live.ToList().SelectMany(g => g.Components);
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf = true;

        /// <summary>Made through the IntPtr constructor where the type has one, as IL2CPP does.</summary>
        public T AddComponent<T>() where T : Component
        {
            ConstructorInfo? wrap = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var component = (T)(wrap != null ? wrap.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(typeof(T))!);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;
        public bool enabled = true;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    /// <summary>A box collider centred on its object.</summary>
    public sealed class Collider : Component
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public Vector3 ClosestPointOnBounds(Vector3 point)
        {
            Vector3 c = transform.position;
            return new Vector3(Math.Clamp(point.x, c.x - size.x / 2, c.x + size.x / 2),
                Math.Clamp(point.y, c.y - size.y / 2, c.y + size.y / 2),
                Math.Clamp(point.z, c.z - size.z / 2, c.z + size.z / 2));
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>Every collider whose bounds come within the radius, in the order they were made.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            new Il2CppReferenceArray<Collider>(GameObject.LiveComponents.OfType<Collider>()
                .Where(c => Vector3.Distance(c.ClosestPointOnBounds(position), position) <= radius).ToArray());
    }

    /// <summary>A camera pitched down about its x axis; screen (0, 0) is the bottom left.</summary>
    public sealed class Camera : Component
    {
        public float fieldOfView = 60f;
        public float pitch = 45f;
        public int pixelWidth = 1920, pixelHeight = 1080;

        public static Camera? main => (Camera?)FindAnyObjectByType(Il2CppType.Of<Camera>());

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = MathF.Tan(fieldOfView * MathF.PI / 360f);
            float right = (pos.x / pixelWidth * 2f - 1f) * tan * pixelWidth / pixelHeight;
            float up = (pos.y / pixelHeight * 2f - 1f) * tan;
            float sin = MathF.Sin(pitch * MathF.PI / 180f), cos = MathF.Cos(pitch * MathF.PI / 180f);
            // Forward is (0, -sin, cos) and up is (0, cos, sin).
            return new Ray(transform.position, new Vector3(right, up * cos - sin, up * sin + cos));
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        public static Vector3 mousePosition
        {
            get
            {
                Vector2 p = InputSystem.Mouse.current!.position.ReadValue();
                return new Vector3(p.x, p.y, 0f);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class Mouse
    {
        public static Mouse? current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();

        /// <summary>Moves the pointer to a screen pixel.</summary>
        public void WarpCursorPosition(Vector2 position) => this.position.Value = position;
    }
}

namespace Unity.Netcode
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
    }

    public struct NetworkObjectReference
    {
        private readonly NetworkObject _object;
        public NetworkObjectReference(NetworkObject networkObject) => _object = networkObject;

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = _object;
            return _object != null;
        }
    }
}

// Stand-in for Unity's player loop, Time, Input, Physics and Debug. Own code: EngineLoop is the
// stand-in's own entry point that the stand-in game calls to run frames; it is not a Unity API.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Runs frames: every live behaviour's Start, FixedUpdate, Update and LateUpdate, then the destroys that are due.</summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float at)> PendingDestroys = new List<(Object, float)>();

        internal static readonly List<GameObject> RootObjects = new List<GameObject>();

        /// <summary>Called with each exception a behaviour's message throws; by default it is logged.</summary>
        public static Action<Exception> ExceptionHandler { get; set; }

        internal static void Register(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        internal static void ReportException(Exception exception)
        {
            if (ExceptionHandler != null)
            {
                ExceptionHandler(exception);
            }
            else
            {
                Debug.LogException(exception);
            }
        }

        internal static void ScheduleDestroy(Object target, float delay) => PendingDestroys.Add((target, Time.time + Math.Max(0f, delay)));

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            Behaviours.RemoveAll(b => b.IsDestroyed);
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live)
            {
                if (IsRunning(behaviour) && !behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.SendMessageIfPresent("Start");
                }
            }

            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in live)
                {
                    if (IsRunning(behaviour) && behaviour.Started)
                    {
                        behaviour.SendMessageIfPresent(message);
                    }
                }
            }

            foreach ((Object target, float at) due in PendingDestroys.Where(d => d.at <= Time.time + 1E-4f).ToArray())
            {
                PendingDestroys.Remove(due);
                if (due.target != null)
                {
                    due.target.DestroyNow();
                }
            }

            Input.EndFrame();
        }

        /// <summary>Runs frames of dt seconds until the given time has passed.</summary>
        public static void Wait(float seconds, float dt = 0.05f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1E-4));
            for (int i = 0; i < frames; i++)
            {
                RunFrame(dt);
            }
        }

        /// <summary>Forgets every object and resets the clock, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject root in RootObjects.ToArray())
            {
                if (root != null)
                {
                    root.DestroyNow();
                }
            }

            RootObjects.Clear();
            Behaviours.Clear();
            PendingDestroys.Clear();
            Input.Reset();
            Time.time = 0f;
            Time.frameCount = 0;
        }

        private static bool IsRunning(MonoBehaviour behaviour) =>
            !behaviour.IsDestroyed && behaviour.enabled && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
    }

    /// <summary>
    /// Keys and mouse buttons held, and those that went down or up this frame. The stand-in game
    /// sets them with SetKey and MoveMouse; a frame's end clears the down and up sets.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: presses (true) or releases (false) a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && Held.Add(key))
            {
                Down.Add(key);
            }
            else if (!pressed && Held.Remove(key))
            {
                Up.Add(key);
            }
        }

        /// <summary>Stand-in only: moves the mouse pointer to a screen position.</summary>
        public static void MoveMouse(float x, float y) => mousePosition = new Vector3(x, y, 0f);

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
        }

        internal static void Reset()
        {
            Held.Clear();
            EndFrame();
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    /// <summary>
    /// The characters' capsules are the stand-in world's only colliders (it has no ground): a cast
    /// hits each live collider it passes within reach of, stepping along its length.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        private const float CastStep = 0.05f;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 step = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (CapsuleCollider collider in EngineLoop.RootObjects.ToArray().SelectMany(root => root.GetComponentsInChildren<CapsuleCollider>()))
            {
                for (float distance = 0f; distance <= maxDistance; distance += CastStep)
                {
                    Vector3 point = origin + step * distance;
                    if (collider.IsWithin(point, radius))
                    {
                        hits.Add(new RaycastHit { collider = collider, point = point, distance = distance });
                        break;
                    }
                }
            }

            return hits.ToArray();
        }
    }

    public class Collider : Component
    {
    }

    /// <summary>An upright capsule (the stand-in ignores its object's rotation) around center, its height end to end.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        internal bool IsWithin(Vector3 point, float margin)
        {
            Vector3 middle = transform.position + center;
            float halfAxis = Mathf.Max(0f, height / 2f - radius);
            Vector3 nearest = new Vector3(middle.x, Mathf.Clamp(point.y, middle.y - halfAxis, middle.y + halfAxis), middle.z);
            return (point - nearest).sqrMagnitude <= (radius + margin) * (radius + margin);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}

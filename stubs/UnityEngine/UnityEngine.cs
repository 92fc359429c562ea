/*
 * Stand-in of the Unity engine, not the engine: a plain replacement with only what the mod and the
 * example call, so that the mod builds and runs here. The engine's own part is the frame step,
 * Time.Step, which the host calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0.0f ? 0.0f : value > 1.0f ? 1.0f : value;
        }

        public static int RoundToInt(float f)
        {
            return (int)System.Math.Round(f);
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return System.Math.Abs(target - current) <= maxDelta ? target : current + System.Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;

        // One frame: game time moves on, then every live MonoBehaviour gets its Update.
        public static void Step(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
            {
                MonoBehaviour.Call(behaviour, "Update");
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static float value
        {
            get { return (float)random.NextDouble(); }
        }

        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
    }

    // Kept as Euler angles in degrees, unwrapped, which is exact for turns about one axis, the only
    // ones made here.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion { eulerAngles = new Vector3 { x = x, y = y, z = z } };
        }
    }

    public enum Space
    {
        World,
        Self
    }

    public class GameObject
    {
        public string name;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                MonoBehaviour.Call(behaviour, "OnEnable");
            }
            return component;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public string name
        {
            get { return gameObject.name; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.components.OfType<T>().FirstOrDefault();
        }
    }

    public class Transform : Component, IEnumerable
    {
        public Quaternion localRotation;
        private readonly List<Transform> children = new List<Transform>();

        // How the host builds a model's hierarchy.
        public void SetParent(Transform parent)
        {
            parent.children.Add(this);
        }

        // Direct children only.
        public Transform Find(string n)
        {
            return children.Find(c => c.name == n);
        }

        // This transform's own object first, then everything below it, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = gameObject.components.OfType<T>().ToList();
            foreach (Transform child in children)
            {
                found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            localRotation.eulerAngles.x += xAngle;
            localRotation.eulerAngles.y += yAngle;
            localRotation.eulerAngles.z += zAngle;
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // The engine calls a behaviour's messages by name, private ones included.
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(behaviour, null);
        }
    }
}

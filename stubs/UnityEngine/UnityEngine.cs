// Stand-in for Unity's UnityEngine, which can't be had here: only the members that src/, example/ and
// tests/ call. The scene is one list of objects; the host in example/ plays it in fixed steps.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum ForceMode { Acceleration, Impulse }
public enum RigidbodyConstraints { None }
public enum Space { World, Self }
public enum PlayMode { StopAll }

public struct RaycastHit { }

public struct Vector3
{
	public float x, y, z;
	public static readonly Vector3 zero = new Vector3(0, 0, 0);
	public static readonly Vector3 up = new Vector3(0, 1, 0);
	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
	public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
	public float x, y, z, w;
	public static readonly Quaternion identity = new Quaternion(0, 0, 0, 1);
	public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public static Quaternion AngleAxis(float angle, Vector3 axis)
	{
		float half = angle * (float)System.Math.PI / 360f;
		float sine = (float)System.Math.Sin(half) / (float)System.Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
		return new Quaternion(axis.x * sine, axis.y * sine, axis.z * sine, (float)System.Math.Cos(half));
	}
	public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
}

public static class Time
{
	public static float deltaTime = 0.02f;
	public static float time;
}

public static class Mathf
{
	public static float Lerp(float a, float b, float t) => a + (b - a) * System.Math.Clamp(t, 0f, 1f);
	public static float Abs(float f) => System.Math.Abs(f);
}

public static class Random
{
	static readonly System.Random random = new System.Random();
	public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
	public static int Range(int min, int max) => random.Next(min, max);
}

public static class Debug
{
	public static void Log(object message) => System.Console.WriteLine(message);
}

public class Object
{
	public string name;
	static readonly List<(GameObject target, float time)> destroying = new List<(GameObject, float)>();

	/// <summary>
	/// Only a null test here; Unity's operator also gives false for a destroyed object.
	/// </summary>
	public static implicit operator bool(Object o) => o != null;

	public static void Destroy(GameObject obj, float t) => destroying.Add((obj, Time.time + t));

	// Not Unity's: the host calls it after each step to take out the objects whose Destroy time has come;
	// it returns them.
	public static List<GameObject> RemoveDestroyed()
	{
		var due = destroying.Where(d => d.time <= Time.time).ToList();
		destroying.RemoveAll(d => d.time <= Time.time);
		GameObject.scene.RemoveAll(g => due.Any(d => d.target == g));
		return due.Select(d => d.target).ToList();
	}

	/// <summary>
	/// Here the clone is active even when the original is inactive, its components are shallow
	/// copies still pointing at the original's objects, children aren't copied, and no Awake or
	/// OnEnable runs; Unity keeps the active state, copies the hierarchy, remaps internal
	/// references and calls those methods.
	/// </summary>
	public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
	{
		var copy = new GameObject(original.name + "(Clone)");
		foreach (var component in original.components.Where(c => !(c is Transform)))
			copy.components.Add(component.CopyTo(copy));
		copy.transform.position = position;
		copy.transform.rotation = rotation;
		return copy;
	}
}

public class GameObject : Object
{
	// Not Unity's: the scene, one list of the objects that exist.
	public static readonly List<GameObject> scene = new List<GameObject>();
	internal readonly List<Component> components = new List<Component>();
	public string tag = "Untagged";
	public bool activeSelf { get; private set; } = true;
	public Transform transform => (Transform)components[0];

	public GameObject(string name)
	{
		this.name = name;
		AddComponent<Transform>();
		scene.Add(this);
	}

	public T AddComponent<T>() where T : Component, new()
	{
		var component = new T { gameObject = this };
		components.Add(component);
		return component;
	}

	public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

	public void SetActive(bool value)
	{
		if (value == activeSelf) return;
		activeSelf = value;
		SendMessage(value ? "OnEnable" : "OnDisable");
	}

	public void SendMessage(string methodName)
	{
		foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
			behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
	}

	public static GameObject FindGameObjectWithTag(string tag) => scene.FirstOrDefault(g => g.activeSelf && g.tag == tag);
}

public class Component : Object
{
	public GameObject gameObject;
	public Transform transform => gameObject.transform;

	public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

	/// <summary>
	/// Inactive objects are included here; Unity's overload without an argument skips them.
	/// </summary>
	public T[] GetComponentsInChildren<T>() where T : Component => gameObject.components.OfType<T>()
		.Concat(Enumerable.Range(0, transform.childCount).SelectMany(i => transform.GetChild(i).GetComponentsInChildren<T>())).ToArray();

	internal Component CopyTo(GameObject owner)
	{
		var copy = (Component)MemberwiseClone();
		copy.gameObject = owner;
		return copy;
	}
}

public class MonoBehaviour : Component { }

public class Transform : Component
{
	Vector3 localPosition;
	Transform parent;
	readonly List<Transform> children = new List<Transform>();
	public Quaternion rotation = Quaternion.identity;

	public Vector3 position
	{
		// Parent rotation and scale are ignored here, unlike Unity, where they turn and scale the
		// offset.
		get => parent == null ? localPosition : parent.position + localPosition;
		set => localPosition = parent == null ? value : value - parent.position;
	}

	public int childCount => children.Count;

	public Transform GetChild(int index) => children[index];

	public void SetParent(Transform newParent)
	{
		var world = position;
		parent?.children.Remove(this);
		parent = newParent;
		newParent?.children.Add(this);
		position = world;
	}

	public void Rotate(Vector3 axis, float angle, Space relativeTo)
	{
		var turn = Quaternion.AngleAxis(angle, axis);
		rotation = relativeTo == Space.Self ? rotation * turn : turn * rotation;
	}
}

public class Rigidbody : Component
{
	public Vector3 velocity;
	public Vector3 angularVelocity;
	public RigidbodyConstraints constraints;
	public bool isKinematic;
	public bool useGravity = true;
	public float drag;

	// Unit mass: an impulse is the change of velocity, any other force acts for one step.
	static Vector3 Push(Vector3 force, ForceMode mode) => mode == ForceMode.Impulse ? force : force * Time.deltaTime;

	public void AddForce(Vector3 force, ForceMode mode) => velocity += Push(force, mode);

	// Unit inertia too: the push at an arm from the body's position also spins it.
	public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
	{
		var push = Push(force, mode);
		velocity += push;
		var arm = position - transform.position;
		angularVelocity += new Vector3(arm.y * push.z - arm.z * push.y, arm.z * push.x - arm.x * push.z, arm.x * push.y - arm.y * push.x);
	}
}

public static class Physics
{
	public static void Simulate(float step)
	{
		// Angular velocity is never turned into rotation and constraints are not applied here,
		// unlike Unity.
		foreach (var body in GameObject.scene.Where(g => g.activeSelf).Select(g => g.GetComponent<Rigidbody>()).Where(b => b != null && !b.isKinematic))
		{
			if (body.useGravity) body.velocity.y -= 9.81f * step;
			body.velocity = body.velocity * (1f - body.drag * step);
			body.transform.position += body.velocity * step;
		}
	}
}

public class AnimationState
{
	public float speed = 1f;
}

public class Animation : Component
{
	readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
	string playing;

	/// <summary>
	/// Any name gets a new state here; Unity's indexer returns null for a clip the component lacks.
	/// </summary>
	public AnimationState this[string name] => states.TryGetValue(name, out var state) ? state : states[name] = new AnimationState();

	public void CrossFade(string animation, float fadeLength, PlayMode mode) => playing = animation;

	public bool IsPlaying(string name) => playing == name;
}

public class ParticleEmitter : Component
{
	public bool emit;
}

public class ParticleSystem : Component
{
	public bool enableEmission = true;
}

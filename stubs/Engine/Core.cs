// Stand-in for the game engine's (Unity) object model: Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, coroutines and the frame loop (EngineHost, the host's side).
// No rendering: objects live in memory, frames run when the host calls EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	public class Object
	{
		string objName;
		internal bool destroyed;
		public virtual string name { get => objName; set => objName = value; }

		public static bool operator ==(Object a, Object b)
		{
			bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => o != null;
		public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
		public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
		public override string ToString() => name + " (" + GetType().FullName + ")";

		// Removal happens at the end of the frame, as the engine does it.
		public static void Destroy(Object obj)
		{
			if (obj is GameObject || obj is Component) EngineHost.destroyQueue.Add(obj);
			else if (!ReferenceEquals(obj, null)) obj.destroyed = true;
		}

		public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);
		public static Object Instantiate(Object original) => Cloner.Clone(original, null);
	}

	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal bool self = true;
		internal bool wasActive;   // activeInHierarchy as last applied to the lifecycle
		public Transform transform { get; private set; }
		public GameObject gameObject => this;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		// A RectTransform among the types takes the place of the Transform, as in the engine.
		public GameObject(string name, params Type[] components) : this(name, true, Array.IndexOf(components, typeof(RectTransform)) >= 0)
		{
			foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
		}
		internal GameObject(string name, bool register, bool rect = false)
		{
			this.name = name;
			transform = rect ? new RectTransform() : new Transform();
			transform.go = this;
			components.Add(transform);
			if (register) { EngineHost.roots.Add(this); wasActive = true; }
		}

		public bool activeSelf => self;
		public bool activeInHierarchy => self && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (self == value) return;
			self = value;
			Lifecycle.Apply(this);
		}

		public static GameObject Find(string name)
		{
			foreach (GameObject root in EngineHost.roots.ToArray())
			{
				GameObject found = FindIn(root, name);
				if (found != null) return found;
			}
			return null;
		}
		static GameObject FindIn(GameObject g, string name)
		{
			if (!g.activeInHierarchy) return null;
			if (g.name == name) return g;
			foreach (Transform c in g.transform.children.ToArray())
			{
				GameObject found = FindIn(c.gameObject, name);
				if (found != null) return found;
			}
			return null;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type t)
		{
			if (typeof(RectTransform).IsAssignableFrom(t) || typeof(UI.Graphic).IsAssignableFrom(t))
			{
				// UI objects carry a RectTransform in place of the Transform, as in the engine.
				if (!(transform is RectTransform)) UseRectTransform();
				if (t == typeof(RectTransform)) return transform;
			}
			foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
				if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
			Component c = (Component)Activator.CreateInstance(t);
			Attach(c);
			if (activeInHierarchy) Lifecycle.Activate(c);
			return c;
		}
		void UseRectTransform()
		{
			Transform old = transform;
			RectTransform r = new RectTransform { go = this, up = old.up, children = old.children,
				localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
			foreach (Transform c in r.children) c.up = r;
			if (old.up != null) old.up.children[old.up.children.IndexOf(old)] = r;
			components[components.IndexOf(old)] = r;
			transform = r;
		}
		internal void Attach(Component c)
		{
			c.go = this;
			components.Add(c);
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			List<T> list = new List<T>();
			Collect(this, includeInactive, list);
			return list.ToArray();
		}
		static void Collect<T>(GameObject g, bool inactive, List<T> list)
		{
			if (!inactive && !g.activeInHierarchy) return;
			foreach (Component c in g.components) if (c is T t && !c.destroyed) list.Add(t);
			foreach (Transform ch in g.transform.children) Collect(ch.gameObject, inactive, list);
		}
	}

	public class Component : Object
	{
		internal GameObject go;
		public GameObject gameObject => go;
		public Transform transform => go?.transform;
		public override string name { get => go?.name; set { if (go != null) go.name = value; } }
		public T GetComponent<T>() => go.GetComponent<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		bool on = true;
		internal bool awoken, started, enabledCalled;
		public bool enabled
		{
			get => on;
			set
			{
				if (on == value) return;
				on = value;
				if (go != null && go.activeInHierarchy && awoken) Lifecycle.Refresh(this);
			}
		}
		public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		internal List<Coroutine> routines = new List<Coroutine>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine { owner = this };
			c.stack.Push(routine);
			routines.Add(c);
			EngineHost.coroutines.Add(c);
			c.Step();
			return c;
		}
		public void StopAllCoroutines()
		{
			foreach (Coroutine c in routines) c.done = true;
			routines.Clear();
		}
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object waiting;
		internal bool done, stepped;
		internal int frame;

		bool Ready()
		{
			switch (waiting)
			{
				case null: return true;
				case WaitForSeconds w: return Time.time >= w.until;
				case Coroutine c: return c.done;
				case CustomYieldInstruction y: return !y.keepWaiting;
				case AsyncOperation a: return a.isDone;
				default: return true;
			}
		}

		// Runs the routine until it waits on something, or ends; a yielded value is looked at
		// from the next frame on, a nested enumerator runs at once.
		internal void Step()
		{
			if (frame == Time.frameCount && stepped) return;
			frame = Time.frameCount; stepped = true;
			if (done || !Ready()) return;
			waiting = null;
			while (!done)
			{
				IEnumerator top = stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); Finish(); return; }
				if (!more)
				{
					stack.Pop();
					if (stack.Count == 0) Finish();
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
				if (y is WaitForSeconds w) w.until = Time.time + w.seconds;
				waiting = y;
				return;
			}
		}
		void Finish()
		{
			done = true;
			owner?.routines.Remove(this);
		}
	}

	public class YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds, until;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public void Reset() { }
	}
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting => !predicate();
	}
	public class AsyncOperation : YieldInstruction
	{
		volatile bool done;
		public bool isDone { get => done; internal set => done = value; }
	}

	// Awake / OnEnable / Start / Update / OnDisable / OnDestroy, called by reflection on the
	// private or public methods of that name, as the engine does.
	static class Lifecycle
	{
		static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		internal static MethodInfo Method(Type t, string name)
		{
			lock (cache)
			{
				if (cache.TryGetValue((t, name), out MethodInfo m)) return m;
				for (Type k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
				{
					m = k.GetMethod(name, Flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
					if (m != null) break;
				}
				return cache[(t, name)] = m;
			}
		}

		internal static void Send(Component c, string message)
		{
			if (!(c is MonoBehaviour)) return;
			MethodInfo m = Method(c.GetType(), message);
			if (m == null) return;
			try
			{
				object r = m.Invoke(c, null);
				if (r is IEnumerator e) ((MonoBehaviour)c).StartCoroutine(e);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}

		// A component that has just become active in the hierarchy.
		internal static void Activate(Component c)
		{
			if (!(c is Behaviour b)) return;
			if (!b.awoken) { b.awoken = true; Send(c, "Awake"); }
			Refresh(b);
		}

		// Brings OnEnable / OnDisable in line with enabled and activeInHierarchy.
		internal static void Refresh(Behaviour b)
		{
			bool want = b.enabled && !b.destroyed && b.go != null && b.go.activeInHierarchy;
			if (want == b.enabledCalled) return;
			b.enabledCalled = want;
			if (want)
			{
				Send(b, "OnEnable");
				if (!b.started && b is MonoBehaviour && !EngineHost.pendingStart.Contains(b)) EngineHost.pendingStart.Add(b);
			}
			else Send(b, "OnDisable");
		}

		// Called after activeSelf or the parent of g changed.
		internal static void Apply(GameObject g)
		{
			bool now = g.activeInHierarchy;
			if (now == g.wasActive)
			{
				return;
			}
			g.wasActive = now;
			if (!now)
				foreach (MonoBehaviour m in g.components.OfType<MonoBehaviour>())
				{
					m.StopAllCoroutines();
				}
			foreach (Component c in g.components.ToArray())
			{
				if (now) Activate(c);
				else if (c is Behaviour b) Refresh(b);
			}
			foreach (Transform ch in g.transform.children.ToArray()) Apply(ch.gameObject);
		}

		internal static void Kill(GameObject g)
		{
			foreach (Transform ch in g.transform.children.ToArray()) Kill(ch.gameObject);
			foreach (Component c in g.components.ToArray()) KillComponent(c);
			g.destroyed = true;
		}

		internal static void KillComponent(Component c)
		{
			if (c.destroyed) return;
			if (c is Behaviour b)
			{
				if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
				if (b.awoken) Send(b, "OnDestroy");
				if (b is MonoBehaviour m) m.StopAllCoroutines();
			}
			c.destroyed = true;
		}
	}

	/// <summary>The host's side of the engine: runs frames and resets the engine between runs.</summary>
	public static class EngineHost
	{
		internal static List<GameObject> roots = new List<GameObject>();
		internal static List<Behaviour> pendingStart = new List<Behaviour>();
		internal static List<Coroutine> coroutines = new List<Coroutine>();
		internal static List<Object> destroyQueue = new List<Object>();
		static Stopwatch clock = Stopwatch.StartNew();
		static double lastFrame = -1;

		/// <summary>Runs one frame: pending Starts, Updates, coroutines, then the Destroys.</summary>
		public static void Frame()
		{
			double now = clock.Elapsed.TotalSeconds;
			float dt = lastFrame < 0 ? 1f / FrameRate() : (float)(now - lastFrame);
			lastFrame = now;
			Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime);
			Time.time += Time.deltaTime;
			Time.frameCount++;
			Input.BeginFrame();

			while (pendingStart.Count > 0)
			{
				Behaviour[] starts = pendingStart.ToArray();
				pendingStart.Clear();
				foreach (Behaviour b in starts)
				{
					if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
					b.started = true;
					Lifecycle.Send(b, "Start");
				}
			}
			foreach (MonoBehaviour m in Behaviours())
				if (m.started && m.isActiveAndEnabled && !m.destroyed) Lifecycle.Send(m, "Update");
			foreach (Coroutine c in coroutines.ToArray())
				if (!c.done && (c.owner == null || !c.owner.destroyed)) c.Step();
			coroutines.RemoveAll(c => c.done || (c.owner != null && c.owner.destroyed));
			FlushDestroys();
		}

		internal static void FlushDestroys()
		{
			while (destroyQueue.Count > 0)
			{
				Object[] q = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (Object o in q)
				{
					if (o.destroyed) continue;
					if (o is GameObject g)
					{
						Lifecycle.Kill(g);
						if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
						roots.Remove(g);
					}
					else if (o is Component c)
					{
						Lifecycle.KillComponent(c);
						c.go.components.Remove(c);
					}
				}
			}
		}

		static List<MonoBehaviour> Behaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (GameObject r in roots.ToArray()) Gather(r, list);
			return list;
		}
		static void Gather(GameObject g, List<MonoBehaviour> list)
		{
			if (!g.activeInHierarchy || g.destroyed) return;
			foreach (Component c in g.components) if (c is MonoBehaviour m) list.Add(m);
			foreach (Transform ch in g.transform.children) Gather(ch.gameObject, list);
		}

		static int FrameRate() => Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;

		/// <summary>Runs frames in real time at Application.targetFrameRate for the given seconds.</summary>
		public static void Run(float seconds) => RunUntil(() => false, seconds);

		/// <summary>Runs frames in real time until done() is true or the timeout passes; returns done().</summary>
		public static bool RunUntil(Func<bool> done, float timeoutSeconds)
		{
			Stopwatch sw = Stopwatch.StartNew();
			double next = 0;
			while (true)
			{
				if (done()) return true;
				if (sw.Elapsed.TotalSeconds >= timeoutSeconds) return done();
				double wait = next - sw.Elapsed.TotalSeconds;
				if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
				next = sw.Elapsed.TotalSeconds + 1.0 / FrameRate();
				Frame();
			}
		}

		/// <summary>Destroys every object and resets the engine's statics for the next run.</summary>
		public static void Clear()
		{
			foreach (GameObject r in roots.ToArray()) Lifecycle.Kill(r);
			roots.Clear();
			pendingStart.Clear();
			coroutines.Clear();
			destroyQueue.Clear();
			lastFrame = -1;
			Time.time = 0; Time.frameCount = 0;
			Application.targetFrameRate = -1;
			Input.Reset();
			PlayerPrefs.Reset();
			SimpleFileBrowser.FileBrowser.Reset();
			IngameDebugConsole.DebugLogConsole.Reset();
		}
	}
}

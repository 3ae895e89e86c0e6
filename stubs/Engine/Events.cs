// Stand-in for the game engine's (Unity) UnityEngine.Events: UnityEvent and UnityEvent<T> with
// persistent listeners (target + method name + argument, as a scene holds them) and runtime ones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

	public abstract class UnityEventBase
	{
		internal class Call
		{
			public Object target;
			public string method;
			public object argument;
			public UnityEventCallState state = UnityEventCallState.RuntimeOnly;
		}

		internal List<Call> persistent = new List<Call>();
		internal List<Delegate> runtime = new List<Delegate>();

		public int GetPersistentEventCount() => persistent.Count;
		public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index].state = state;

		/// <summary>Host side: a listener as a scene holds it. With no argument, a one-parameter
		/// method takes the event's own value.</summary>
		public void AddPersistentListener(Object target, string methodName, object argument = null) =>
			persistent.Add(new Call { target = target, method = methodName, argument = argument });

		public void RemoveAllListeners() => runtime.Clear();

		// A copy for a cloned object: persistent listeners only, their references mapped.
		internal UnityEventBase CloneWith(Func<object, object> map)
		{
			UnityEventBase e = (UnityEventBase)Activator.CreateInstance(GetType());
			foreach (Call c in persistent)
				e.persistent.Add(new Call { target = (Object)map(c.target), method = c.method, argument = map(c.argument), state = c.state });
			return e;
		}

		protected void Fire(object[] value)
		{
			foreach (Call c in persistent.ToArray())
			{
				if (c.state == UnityEventCallState.Off || c.target == null) continue;
				object[] args;
				MethodInfo m = Resolve(c, value, out args);
				if (m == null) { Debug.LogWarning("Missing listener method " + c.method + " on " + c.target.name); continue; }
				try { m.Invoke(c.target, args); }
				catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			}
			foreach (Delegate d in runtime.ToArray())
			{
				try { d.DynamicInvoke(value); }
				catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
			}
		}

		static MethodInfo Resolve(Call c, object[] value, out object[] args)
		{
			MethodInfo[] ms = c.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
				.Where(m => m.Name == c.method && m.GetParameters().Length <= 1).ToArray();
			foreach (MethodInfo m in ms)
			{
				ParameterInfo[] p = m.GetParameters();
				if (c.argument != null)
				{
					if (p.Length == 1 && p[0].ParameterType.IsInstanceOfType(c.argument)) { args = new[] { c.argument }; return m; }
				}
				else if (value.Length == 1 && p.Length == 1 && (value[0] == null || p[0].ParameterType.IsInstanceOfType(value[0])))
				{ args = value; return m; }
			}
			MethodInfo none = ms.FirstOrDefault(m => m.GetParameters().Length == 0);
			if (none != null) { args = new object[0]; return none; }
			MethodInfo obj = ms.FirstOrDefault(m => m.GetParameters().Length == 1 && typeof(Object).IsAssignableFrom(m.GetParameters()[0].ParameterType));
			args = new object[] { c.argument };
			return c.argument == null ? obj : null;
		}
	}

	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => runtime.Add(call);
		public void RemoveListener(UnityAction call) => runtime.Remove(call);
		public void Invoke() => Fire(new object[0]);
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => runtime.Add(call);
		public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
		public void Invoke(T0 arg0) => Fire(new object[] { arg0 });
	}
}

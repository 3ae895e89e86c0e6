// Stand-in for the game engine's (Unity) Object.Instantiate: clones a hierarchy with all its
// components, copies their serialized fields, and points every reference that lies inside the
// original (objects, components, persistent listener targets and arguments) at the clone's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
#pragma warning disable SYSLIB0050 // NotSerialized is the field flag the engine reads

namespace UnityEngine
{
	static class Cloner
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly object Skip = new object();

		internal static Object Clone(Object original, Transform parent)
		{
			// Only a GameObject or a Component is accepted here, and anything else throws; Unity's
			// Instantiate also clones other objects, such as ScriptableObjects and materials.
			GameObject src = original as GameObject ?? (original as Component)?.gameObject;
			if (src == null) throw new ArgumentException("Instantiate: not a GameObject or Component");
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject copy = Tree(src, map);
			copy.name = src.name + "(Clone)";
			foreach (KeyValuePair<object, object> pair in map)
				if (pair.Key is Component c) Fields(c, (Component)pair.Value, map);
			copy.transform.SetParent(parent, false);
			return (Object)map[original];
		}

		static GameObject Tree(GameObject src, Dictionary<object, object> map)
		{
			GameObject g = new GameObject(src.name, false, src.transform is RectTransform);
			g.self = src.self;
			map[src] = g;
			map[src.transform] = g.transform;
			foreach (Component c in src.components)
			{
				if (c is Transform || c.destroyed) continue;
				Component n = (Component)Activator.CreateInstance(c.GetType());
				g.Attach(n);
				map[c] = n;
			}
			foreach (Transform ch in src.transform.children)
			{
				GameObject child = Tree(ch.gameObject, map);
				child.transform.up = g.transform;
				g.transform.children.Add(child.transform);
			}
			return g;
		}

		static void Fields(Component src, Component dst, Dictionary<object, object> map)
		{
			for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
			{
				if (t == typeof(MonoBehaviour)) continue;
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Flags))
				{
					if (t == typeof(Behaviour) && f.Name != "on") continue;
					if (t == typeof(Transform) && (f.Name == "children" || f.Name == "up")) continue;
					if (!engine && (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0 || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
					object v = Copy(f.GetValue(src), map, engine);
					if (v != Skip) f.SetValue(dst, v);
				}
			}
		}

		static object Copy(object v, Dictionary<object, object> map, bool engine)
		{
			// A delegate field is handed to the clone as the same delegate here, while Unity does
			// not serialize delegates, so its clone keeps the field's initial value.
			if (v == null || v is string || v.GetType().IsValueType || v is Delegate) return v;
			if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
			if (v is UnityEventBase e) return e.CloneWith(x => x != null && map.TryGetValue(x, out object r) ? r : x);
			if (v is Array a)
			{
				Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, engine), i);
				return n;
			}
			Type t = v.GetType();
			if (v is IList list && t.IsGenericType)
			{
				IList n = (IList)Activator.CreateInstance(t);
				foreach (object x in list) n.Add(Copy(x, map, engine));
				return n;
			}
			if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null)
			{
				object n = Activator.CreateInstance(t);
				for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
					foreach (FieldInfo f in k.GetFields(Flags))
						if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly)
						{
							object c = Copy(f.GetValue(v), map, engine);
							if (c != Skip) f.SetValue(n, c);
						}
				return n;
			}
			return engine ? v : Skip;
		}
	}
}

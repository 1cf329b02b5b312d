/*
 * Two-way references between objects. Every hkRefMaker is one end of any number of links; a link
 * joins two makers, so each side can find the other. An object holds forward makers (the lists it
 * owns, such as a graph's States) and back makers (the points others link to, such as ParentNodes
 * or RefEntryPoint). Linking or unlinking sends "RefAdded" or "RefRemoved" from the forward side's
 * owner, and hkRefUtils.Propagate hands a message back along the back makers to whoever listens.
 */
using System;
using System.Collections.Generic;

namespace LanroRen
{
	public interface hkIRefBase
	{
		object OwnerObj { get; }
		void ClearRefs();
	}

	public interface hkIRefMessage
	{
		object OnRefMessage(object sender, hkRefMessage msg);
	}

	public interface hkIMessageListeningDistance
	{
		int MessageListeningDistance { get; }
	}

	public class hkRefMessage
	{
		public string Message;
		public object Parm1;
		public object Parm2;
		public int Distance;
		public bool NotifyMakers;

		public hkRefMessage(string message, object parm1, object parm2, bool notifyMakers)
		{
			Message = message;
			Parm1 = parm1;
			Parm2 = parm2;
			NotifyMakers = notifyMakers;
		}
	}

	// The untyped part of every maker: the owner, which side it is, and the linked makers.
	public abstract class hkRefMakerBase : hkIRefBase
	{
		protected object m_owner;
		internal bool m_isBack;
		internal List<hkIRefBase> m_refs = new List<hkIRefBase>();
		// Each owner's back makers, which are the paths a message travels along.
		internal static System.Runtime.CompilerServices.ConditionalWeakTable<object, List<hkRefMakerBase>> s_backMakers = new System.Runtime.CompilerServices.ConditionalWeakTable<object, List<hkRefMakerBase>>();

		public object OwnerObj { get { return m_owner; } }

		public abstract void ClearRefs();
	}

	public class hkRefMaker<T> : hkRefMakerBase where T : class
	{
		public hkRefMaker() { }

		public hkRefMaker(object owner, bool isBack)
		{
			m_owner = owner;
			m_isBack = isBack;
			if (isBack && owner != null)
				s_backMakers.GetOrCreateValue(owner).Add(this);
		}

		public int RefCount { get { return m_refs.Count; } }

		public void SetOwner(object owner)
		{
			m_owner = owner;
		}

		public hkIRefBase GetRef(int i)
		{
			return m_refs[i];
		}

		public T Deref(int i)
		{
			return m_refs[i].OwnerObj as T;
		}

		public T QuickDeref(int i)
		{
			return (i >= 0 && i < m_refs.Count) ? m_refs[i].OwnerObj as T : null;
		}

		public bool RefMissing(int i)
		{
			return QuickDeref(i) == null;
		}

		public string RefName(int i)
		{
			hkRefFileItemBase item = QuickDeref(i) as hkRefFileItemBase;
			return item != null ? item.Name : "";
		}

		public List<T> DerefAllToList()
		{
			List<T> list = new List<T>();
			for (int i = 0; i < m_refs.Count; i++)
				list.Add(Deref(i));
			return list;
		}

		public int IndexOfRef(hkIRefBase other)
		{
			return m_refs.IndexOf(other);
		}

		public bool ContainsRef(hkIRefBase other)
		{
			return m_refs.Contains(other);
		}

		public void AddRef(hkIRefBase other)
		{
			hkRefUtils.Link(this, m_refs.Count, other, hkRefUtils.RefsOf(other).Count);
		}

		public void RemoveRef(hkIRefBase other)
		{
			if (m_refs.Contains(other))
				hkRefUtils.Unlink(this, other);
		}

		public override void ClearRefs()
		{
			while (m_refs.Count > 0)
				hkRefUtils.Unlink(this, m_refs[m_refs.Count - 1]);
		}
	}

	public class hkRefMakerList<T> : hkRefMaker<T> where T : class
	{
		public hkRefMakerList(object owner, bool isBack) : base(owner, isBack) { }
	}

	public static class hkRefUtils
	{
		private const int k_maxDistance = 3;

		internal static List<hkIRefBase> RefsOf(hkIRefBase maker)
		{
			return ((hkRefMakerBase)maker).m_refs;
		}

		internal static bool IsBack(hkIRefBase maker)
		{
			return ((hkRefMakerBase)maker).m_isBack;
		}

		internal static void Link(hkIRefBase a, int ai, hkIRefBase b, int bi)
		{
			RefsOf(a).Insert(ai, b);
			RefsOf(b).Insert(bi, a);
			hkUndoSystem.Record(delegate { Unlink(a, b); });
			Notify("RefAdded", a, b);
		}

		internal static void Unlink(hkIRefBase a, hkIRefBase b)
		{
			List<hkIRefBase> refsA = RefsOf(a);
			List<hkIRefBase> refsB = RefsOf(b);
			int ai = refsA.IndexOf(b);
			int bi = refsB.IndexOf(a);
			refsA.RemoveAt(ai);
			refsB.RemoveAt(bi);
			hkUndoSystem.Record(delegate { Link(a, ai, b, bi); });
			Notify("RefRemoved", a, b);
		}

		private static void Notify(string message, hkIRefBase a, hkIRefBase b)
		{
			bool sent = false;
			foreach (hkIRefBase maker in new hkIRefBase[] { a, b })
			{
				if (!IsBack(maker) && maker.OwnerObj != null)
				{
					Propagate(maker.OwnerObj, maker, new hkRefMessage(message, maker, null, true));
					sent = true;
				}
			}
			if (!sent && a.OwnerObj != null)
				Propagate(a.OwnerObj, a, new hkRefMessage(message, a, null, true));
		}

		// Sends msg to origin at distance 0, then along each back maker to the owners of the makers
		// linked to it, one step further each time, up to k_maxDistance.
		public static void Propagate(object origin, object sender, hkRefMessage msg)
		{
			HashSet<object> visited = new HashSet<object>();
			List<object> current = new List<object>();
			current.Add(origin);
			visited.Add(origin);
			if (origin is hkIRefMessage)
			{
				msg.Distance = 0;
				((hkIRefMessage)origin).OnRefMessage(sender, msg);
			}
			for (int d = 1; d <= k_maxDistance && current.Count > 0; d++)
			{
				List<object> next = new List<object>();
				foreach (object o in current)
				{
					List<hkRefMakerBase> backs;
					if (!hkRefMakerBase.s_backMakers.TryGetValue(o, out backs))
						continue;
					foreach (hkRefMakerBase back in backs)
					{
						foreach (hkIRefBase peer in RefsOf(back).ToArray())
						{
							object q = peer.OwnerObj;
							if (q == null || visited.Contains(q))
								continue;
							visited.Add(q);
							next.Add(q);
							if (q is hkIRefMessage)
							{
								msg.Distance = d;
								((hkIRefMessage)q).OnRefMessage(peer, msg);
							}
						}
					}
				}
				current = next;
			}
		}

		// Adds every maker field of obj (its own and inherited) to list; skip, when given, holds
		// makers to leave out.
		public static void EnumAllRefs(object obj, List<hkIRefBase> list, List<hkIRefBase> skip)
		{
			for (Type t = obj.GetType(); t != null && t.Assembly == typeof(hkRefUtils).Assembly; t = t.BaseType)
			{
				foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
				{
					hkIRefBase maker = f.GetValue(obj) as hkIRefBase;
					if (maker != null && maker.OwnerObj == obj && !list.Contains(maker) && (skip == null || !skip.Contains(maker)))
						list.Add(maker);
				}
			}
		}

		// Unlinks each object from everything it refers to and everything referring to it.
		public static void DeleteObjects(List<object> objects)
		{
			foreach (object o in objects)
			{
				List<hkIRefBase> makers = new List<hkIRefBase>();
				EnumAllRefs(o, makers, null);
				foreach (hkIRefBase m in makers)
					m.ClearRefs();
			}
		}
	}
}

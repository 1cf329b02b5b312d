/*
 * Cut, copy and paste of states and the transitions between them. Copy keeps the objects and what
 * they referred to at that moment, so a paste after a cut still finds the states' child nodes.
 * Paste shares the child nodes; Paste Special can copy them as well.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
	public static class hkCutCopyPaste
	{
		private class Item
		{
			public hkBaseNode Source;
			public List<List<hkIRefBase>> Peers;
		}

		private static List<Item> s_buffer = new List<Item>();

		public static bool HaveBuffers { get { return s_buffer.Count > 0; } }

		public static bool ValidCutCopySelection()
		{
			return hkDataStore.SelectionContainsState() && hkDataStore.Selections.DerefAllToList().TrueForAll(n => n is hkState || n is hkTransition);
		}

		public static bool ValidPasteSelection()
		{
			return TargetGraph() != null;
		}

		private static hkBehaviorGraph TargetGraph()
		{
			hkBehaviorGraph graph = hkDataStore.Selection.GetSelectedObject() as hkBehaviorGraph;
			if (graph != null && hkDataStore.Selection.IsSingleSelection())
				return graph;
			int i = hkDataStore.Selection.IndexOfParentOfType(typeof(hkBehaviorGraph));
			return i < 0 ? null : hkDataStore.SelectionTrace.QuickDeref(i) as hkBehaviorGraph;
		}

		// The makers of node and, for each forward one, what it refers to now.
		private static List<List<hkIRefBase>> Capture(hkBaseNode node)
		{
			List<List<hkIRefBase>> peers = new List<List<hkIRefBase>>();
			foreach (hkIRefBase maker in Makers(node))
				peers.Add(hkRefUtils.IsBack(maker) ? new List<hkIRefBase>() : new List<hkIRefBase>(hkRefUtils.RefsOf(maker)));
			return peers;
		}

		private static List<hkIRefBase> Makers(object obj)
		{
			List<hkIRefBase> makers = new List<hkIRefBase>();
			hkRefUtils.EnumAllRefs(obj, makers, null);
			return makers;
		}

		// The selected states and the transitions that join two of them.
		public static void Copy()
		{
			if (!ValidCutCopySelection())
				return;
			s_buffer.Clear();
			List<hkState> states = new List<hkState>();
			foreach (hkBaseNode n in hkDataStore.Selections.DerefAllToList())
			{
				if (n is hkState)
					states.Add((hkState)n);
			}
			List<hkBaseNode> nodes = new List<hkBaseNode>(states);
			foreach (hkState s in states)
			{
				foreach (hkTransition t in s.TransitionsOut.DerefAllToList())
				{
					if (states.Contains(t.StateTo.QuickDeref(0)))
						nodes.Add(t);
				}
			}
			foreach (hkBaseNode n in nodes)
				s_buffer.Add(new Item { Source = n, Peers = Capture(n) });
		}

		public static void Cut()
		{
			if (!ValidCutCopySelection())
				return;
			Copy();
			hkDataStore.DeleteSelectedObjects(true);
		}

		public static void Paste()
		{
			DoPaste(false);
		}

		public static void PasteSpecial()
		{
			DialogResult r = MessageBox.Show("Paste copies of the states' child nodes too? No shares the existing child nodes.", "Paste Special", MessageBoxButtons.YesNoCancel);
			if (r != DialogResult.Cancel)
				DoPaste(r == DialogResult.Yes);
		}

		private static void DoPaste(bool copyChildren)
		{
			hkBehaviorGraph graph = TargetGraph();
			if (graph == null || !HaveBuffers)
				return;
			hkRefFile file = graph.ParentFile.QuickDeref(0);
			Dictionary<object, hkBaseNode> copies = new Dictionary<object, hkBaseNode>();
			foreach (Item item in s_buffer)
				copies[item.Source] = (hkBaseNode)hkDataStore.CreateObject(item.Source.GetType(), file, 1);
			List<hkBaseNode> pasted = new List<hkBaseNode>();
			foreach (Item item in s_buffer)
			{
				hkBaseNode copy = copies[item.Source];
				Fill(copy, item.Source, item.Peers, copies, copyChildren ? file : null);
				hkState state = copy as hkState;
				if (state != null)
				{
					state.X += 20;
					state.Y += 20;
					graph.States.AddRef(state.ParentNodes);
				}
				else
				{
					graph.Transitions.AddRef(copy.ParentNodes);
				}
				pasted.Add(copy);
			}
			foreach (hkBaseNode n in pasted)
				hkDataStore.SendObjectsAddedMessage(n, false);
			hkDataStore.Selection.SelectExistingObjectOrParent(graph, true);
			hkDataStore.Selection.SelectChildren(pasted);
			hkMessagePump.Send(null, "SelectionChange");
		}

		// Gives copy the data of source and links its forward makers to the captured peers, moved
		// onto the copies where a peer belongs to a copied object. With childFile set, a state's
		// child node is copied into that file too.
		private static void Fill(hkBaseNode copy, hkBaseNode source, List<List<hkIRefBase>> peers, Dictionary<object, hkBaseNode> copies, hkRefFile childFile)
		{
			copy.CopyDataFrom(source);
			List<hkIRefBase> makers = Makers(copy);
			for (int k = 0; k < makers.Count; k++)
			{
				foreach (hkIRefBase peer in peers[k])
				{
					hkBaseNode owner = peer.OwnerObj as hkBaseNode;
					hkBaseNode target = null;
					if (owner != null && copies.ContainsKey(owner))
						target = copies[owner];
					else if (owner != null && childFile != null && copy is hkState && makers[k] == ((hkState)copy).ChildNode)
					{
						target = (hkBaseNode)hkDataStore.CreateObject(owner.GetType(), childFile, 1);
						Fill(target, owner, Capture(owner), new Dictionary<object, hkBaseNode>(), null);
					}
					hkIRefBase to = target == null ? peer : Makers(target)[Makers(owner).IndexOf(peer)];
					hkRefUtils.Link(makers[k], hkRefUtils.RefsOf(makers[k]).Count, to, hkRefUtils.RefsOf(to).Count);
				}
			}
		}
	}
}

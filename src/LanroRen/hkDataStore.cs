/*
 * The project-wide data store: the loaded behaviour files, the global selection, the settings, and
 * the commands that create, wrap, delete and select objects. Every change goes through the
 * reference makers, so it is recorded for undo and announced to the objects that listen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanroRen
{
	public static class hkDataStore
	{
		private static bool s_dataChangeMessagesEnabled = true;

		public static hkRefFile Behaviors = new hkRefFile();
		public static hkSelection Selection = new hkSelection();
		public static hkDataStoreConfig Config = new hkDataStoreConfig();

		public static hkRefMaker<hkBaseNode> Selections { get { return Selection.Selections; } }
		public static hkRefMaker<hkBaseNode> SelectionTrace { get { return Selection.SelectionTrace; } }

		public static bool DataChangeMessagesEnabled
		{
			get { return s_dataChangeMessagesEnabled; }
			set { s_dataChangeMessagesEnabled = value; }
		}

		public static void EnableDataChangeMessages() { s_dataChangeMessagesEnabled = true; }
		public static void DisableDataChangeMessages() { s_dataChangeMessagesEnabled = false; }

		// Creates an object of the given type in file, named after its type with the first number
		// from firstNumber up that no item of the file uses yet.
		public static hkRefFileItemBase CreateObject(Type type, hkRefFile file, int firstNumber)
		{
			hkRefFileItemBase obj = (hkRefFileItemBase)Activator.CreateInstance(type);
			string baseName = type.Name.StartsWith("hk") ? type.Name.Substring(2) : type.Name;
			List<string> used = new List<string>();
			if (file != null)
			{
				for (int i = 0; i < file.ChildItems.RefCount; i++)
					used.Add(file.ChildItems.QuickDeref(i).Name);
			}
			int n = firstNumber;
			while (used.Contains(baseName + n))
				n++;
			obj.Name = baseName + n;
			if (file != null)
				file.ChildItems.AddRef(obj.ParentFile);
			return obj;
		}

		public static hkState CreateState(hkBehaviorGraph graph, float x, float y, bool sendMessages)
		{
			hkState state = (hkState)CreateObject(typeof(hkState), graph.ParentFile.QuickDeref(0), 1);
			state.X = x;
			state.Y = y;
			graph.States.AddRef(state.ParentNodes);
			if (graph.StartState.RefCount == 0)
				graph.StartState.AddRef(state.RefEntryPoint);
			if (sendMessages)
				SendObjectsAddedMessage(state, false);
			return state;
		}

		private static Type TypeOfClass(hkClassEnum classType)
		{
			switch (classType)
			{
				case hkClassEnum.Clip: return typeof(hkClip);
				case hkClassEnum.Blend: return typeof(hkBlend);
				case hkClassEnum.BehaviorGraph: return typeof(hkBehaviorGraph);
				case hkClassEnum.ModifierGenerator: return typeof(hkModifierGenerator);
				default: return typeof(hkCustomGenerator);
			}
		}

		// Replaces the state's child with a new node of the given class.
		public static hkBaseNode AddNewNodeToState(hkState state, hkClassEnum classType, bool sendMessages)
		{
			hkBaseNode node = (hkBaseNode)CreateObject(TypeOfClass(classType), state.ParentFile.QuickDeref(0), 1);
			state.ChildNode.ClearRefs();
			state.ChildNode.AddRef(node.ParentNodes);
			if (sendMessages)
				SendObjectsAddedMessage(state, false);
			return node;
		}

		// Puts a new node of the given class between the state and its child.
		public static hkBaseNode WrapInsideNewNode(hkState state, hkClassEnum classType, bool sendMessages)
		{
			hkBaseNode child = state.ChildNode.QuickDeref(0);
			hkBaseNode node = AddNewNodeToState(state, classType, false);
			if (child != null)
			{
				if (node is hkBlend)
					((hkBlend)node).AddNodeToBlend(child);
				else if (node is hkModifierGenerator)
					((hkModifierGenerator)node).ChildNode.AddRef(child.ParentNodes);
				else if (node is hkBehaviorGraph)
					CreateState((hkBehaviorGraph)node, 75f, 75f, false).ChildNode.AddRef(child.ParentNodes);
			}
			if (sendMessages)
				SendObjectsAddedMessage(state, false);
			return node;
		}

		// Wraps the state's child in a new modifier generator that applies the modifier.
		public static void AddModifierToState(hkState state, hkCustomModifier modifier)
		{
			if (modifier == null)
				return;
			hkModifierGenerator gen = (hkModifierGenerator)WrapInsideNewNode(state, hkClassEnum.ModifierGenerator, false);
			gen.ChildModifier.AddRef(modifier.ParentNodes);
			SendObjectsAddedMessage(state, false);
		}

		public static void SendObjectsAddedMessage(hkBaseNode node, bool selectObjects)
		{
			hkMessagePump.Send(null, "ObjectsAdded", node, selectObjects);
		}

		public static void DeleteObject(hkBaseNode node)
		{
			hkRefUtils.DeleteObjects(new List<object> { node });
		}

		// Deletes the selected objects, with the transitions of deleted states, and selects their
		// parent. As the menu's Delete, it leaves a selection of anything but states and
		// transitions alone.
		public static void DeleteSelectedObjects(bool sendMessages)
		{
			List<hkBaseNode> toDelete = Selections.DerefAllToList();
			if (toDelete.Count == 0 || !toDelete.TrueForAll(n => n is hkState || n is hkTransition))
				return;
			hkUndoSystem.BeginGroup("Delete");
			foreach (hkState state in toDelete.ToArray().OfType<hkState>())
			{
				toDelete.AddRange(state.TransitionsIn.DerefAllToList());
				toDelete.AddRange(state.TransitionsOut.DerefAllToList());
			}
			hkBaseNode parent = SelectionTrace.QuickDeref(0);
			if (parent != null)
				Selection.SelectExistingObjectOrParent(parent, true);
			else
				Selections.ClearRefs();
			if (sendMessages)
				hkMessagePump.Send(null, "DeletingObjects");
			List<object> objects = new List<object>();
			foreach (hkBaseNode node in toDelete)
			{
				if (!objects.Contains(node))
					objects.Add(node);
			}
			hkRefUtils.DeleteObjects(objects);
			if (sendMessages)
				hkMessagePump.Send(null, "ObjectsDeleted");
			hkUndoSystem.EndGroup();
		}

		// Selects every clip under the selected states, going down through blends, modifier
		// generators and the states of nested graphs, with the selection calls the editor's
		// "(Root Only)" command makes for the direct clips.
		public static void SelectAllClipsUnderSelectedStates(object sender)
		{
			List<hkBaseNode> clips = new List<hkBaseNode>();
			foreach (hkState state in Selections.DerefAllToList().OfType<hkState>())
				AddClipsUnder(state, clips);
			if (clips.Count != 1)
			{
				Selections.ClearRefs();
				foreach (hkBaseNode clip in clips)
					Selections.AddRef(clip.RefEntryPoint);
			}
			else
				Selection.SelectChildren(clips);
			hkMessagePump.Send(sender, "SelectionChange");
		}

		private static void AddClipsUnder(hkBaseNode node, List<hkBaseNode> clips)
		{
			IEnumerable<hkBaseNode> children = Enumerable.Empty<hkBaseNode>();
			if (node is hkState)
				children = ((hkState)node).ChildNode.DerefAllToList();
			else if (node is hkBlend)
				children = ((hkBlend)node).ChildNodes.DerefAllToList();
			else if (node is hkModifierGenerator)
				children = ((hkModifierGenerator)node).ChildNode.DerefAllToList();
			else if (node is hkBehaviorGraph)
				children = ((hkBehaviorGraph)node).States.DerefAllToList();
			foreach (hkBaseNode child in children)
			{
				if (child is hkClip && !clips.Contains(child))
					clips.Add(child);
				else if (child != null)
					AddClipsUnder(child, clips);
			}
		}

		public static bool SelectionContainsState()
		{
			return Selections.DerefAllToList().Exists(n => n is hkState);
		}

		// The parents of node, nearest first, following the first parent at each level.
		public static List<hkBaseNode> BuildParentTrace(hkBaseNode node)
		{
			List<hkBaseNode> trace = new List<hkBaseNode>();
			for (hkBaseNode p = node.ParentNodes.QuickDeref(0); p != null && p != node && !trace.Contains(p); p = p.ParentNodes.QuickDeref(0))
				trace.Add(p);
			return trace;
		}

		// Selects node alone, keeping the selected parent as its context when there is one.
		public static void QuickSelectSingle(hkBaseNode node)
		{
			if (Selection.ObjectExistsInSelectionOrTrace(node))
				Selection.SelectExistingObjectOrParent(node, true);
			else if (Selection.IsSingleSelection() && node.ParentNodes.DerefAllToList().Contains(Selection.GetSelectedObject() as hkBaseNode))
				Selection.SelectChild(node);
			else
				Selection.SelectFromScratch(node, BuildParentTrace(node));
		}

		// One undo group, so the listeners see the change when it ends.
		public static void SelectSingleObject(object sender, hkBaseNode node)
		{
			hkUndoSystem.BeginGroup("Select Object");
			QuickSelectSingle(node);
			hkUndoSystem.EndGroup();
			hkMessagePump.Send(sender, "SelectionChange");
		}
	}

	// The selected objects (siblings) and the trace of their parents, nearest first.
	public class hkSelection
	{
		public hkRefMaker<hkBaseNode> Connections;
		public hkRefMaker<hkBaseNode> Selections;
		public hkRefMaker<hkBaseNode> SelectionTrace;

		public hkSelection()
		{
			Connections = new hkRefMaker<hkBaseNode>(this, true);
			Selections = new hkRefMaker<hkBaseNode>(this, false);
			SelectionTrace = new hkRefMaker<hkBaseNode>(this, false);
		}

		private static void Fill(hkRefMaker<hkBaseNode> maker, List<hkBaseNode> nodes)
		{
			maker.ClearRefs();
			foreach (hkBaseNode n in nodes)
			{
				if (n != null && !maker.ContainsRef(n.RefEntryPoint))
					maker.AddRef(n.RefEntryPoint);
			}
		}

		public void SelectFromScratch(hkBaseNode node, List<hkBaseNode> trace)
		{
			SelectFromScratch(new List<hkBaseNode> { node }, trace);
		}

		public void SelectFromScratch(List<hkBaseNode> selections, List<hkBaseNode> trace)
		{
			Fill(SelectionTrace, trace);
			Fill(Selections, selections);
		}

		// Selects obj where it stands in the selection or the trace, dropping the trace below it;
		// an object in neither is selected with its parents when selectParents is set.
		public void SelectExistingObjectOrParent(hkBaseNode obj, bool selectParents)
		{
			List<hkBaseNode> trace = SelectionTrace.DerefAllToList();
			int i = trace.IndexOf(obj);
			if (i >= 0)
				SelectFromScratch(obj, trace.GetRange(i + 1, trace.Count - i - 1));
			else if (IndexOfSelectedObject(obj) >= 0)
				SelectFromScratch(obj, trace);
			else if (selectParents)
				SelectFromScratch(obj, hkDataStore.BuildParentTrace(obj));
		}

		// The single selected object becomes the parent of the given children; with no children
		// (null) the selection stays as it is.
		public void SelectChildren(List<hkBaseNode> children)
		{
			if (children == null)
				return;
			List<hkBaseNode> trace = SelectionTrace.DerefAllToList();
			if (IsSingleSelection())
				trace.Insert(0, Selections.QuickDeref(0));
			SelectFromScratch(children, trace);
		}

		public void SelectChild(hkBaseNode child)
		{
			SelectChildren(new List<hkBaseNode> { child });
		}

		public void SelectionAdd(List<hkBaseNode> nodes)
		{
			List<hkBaseNode> sel = Selections.DerefAllToList();
			sel.AddRange(nodes);
			Fill(Selections, sel);
		}

		public void SelectionSubtract(List<hkBaseNode> nodes)
		{
			List<hkBaseNode> sel = Selections.DerefAllToList();
			sel.RemoveAll(n => nodes.Contains(n));
			Fill(Selections, sel);
		}

		public void SelectionXOR(List<hkBaseNode> nodes)
		{
			List<hkBaseNode> sel = Selections.DerefAllToList();
			foreach (hkBaseNode n in nodes)
			{
				if (!sel.Remove(n))
					sel.Add(n);
			}
			Fill(Selections, sel);
		}

		public bool IsSingleSelection() { return Selections.RefCount == 1; }
		public bool IsEmptySelection() { return Selections.RefCount == 0; }
		public object GetSelectedObject() { return Selections.QuickDeref(0); }
		public int IndexOfSelectedObject(hkBaseNode node) { return Selections.DerefAllToList().IndexOf(node); }
		public int IndexOfParent(hkBaseNode node) { return SelectionTrace.DerefAllToList().IndexOf(node); }

		public int IndexOfParentOfType(Type type, int startIndex = 0)
		{
			for (int i = startIndex; i < SelectionTrace.RefCount; i++)
			{
				if (type.IsInstanceOfType(SelectionTrace.QuickDeref(i)))
					return i;
			}
			return -1;
		}

		public bool ObjectExistsInSelectionOrTrace(hkBaseNode node)
		{
			return IndexOfSelectedObject(node) >= 0 || IndexOfParent(node) >= 0;
		}
	}

	public class hkConfigAttrib { }
	public class hkExposeToUserAttrib : hkConfigAttrib { }
	public class hkNonSavableAttrib : hkConfigAttrib { }

	public class hkDescriptionAttrib : hkConfigAttrib
	{
		public string Description;
		public hkDescriptionAttrib(string description) { Description = description; }
	}

	public class hkDefaultAttrib : hkConfigAttrib
	{
		public object Value;
		public hkDefaultAttrib(object value) { Value = value; }
	}

	public class hkEnumAttrib : hkConfigAttrib
	{
		public string[] Choices;
		public hkEnumAttrib(params string[] choices) { Choices = choices; }
	}

	public class hkFloatRangeAttrib : hkConfigAttrib
	{
		public float Min, Max;
		public hkFloatRangeAttrib(float min, float max) { Min = min; Max = max; }
	}

	public delegate void hkConfigCallback(hkDataStoreConfig config, string name, object value);

	// A button shown beside the setting that calls Callback when pressed.
	public class hkCallbackButtonAttrib : hkConfigAttrib
	{
		public hkConfigCallback Callback;
		public string Label;
		public hkCallbackButtonAttrib(hkConfigCallback callback, string label) { Callback = callback; Label = label; }
	}

	// Settings by key. A key reads as its set value, else its registered default, else null.
	public class hkDataStoreConfig
	{
		private Dictionary<string, object> m_values = new Dictionary<string, object>();
		private Dictionary<string, List<hkConfigAttrib>> m_attribs = new Dictionary<string, List<hkConfigAttrib>>();

		public object this[string key]
		{
			get
			{
				object value;
				if (m_values.TryGetValue(key, out value))
					return value;
				hkDefaultAttrib def = GetAttrib<hkDefaultAttrib>(key);
				return def == null ? null : def.Value;
			}
			set { m_values[key] = value; }
		}

		public object GetValue(string key) { return this[key]; }

		public object GetValueAsEnum(string key, Type enumType)
		{
			return Enum.Parse(enumType, (string)this[key]);
		}

		public IEnumerable<string> Keys { get { return m_attribs.Keys; } }

		public void SetAttributes(string key, params hkConfigAttrib[] attribs)
		{
			m_attribs[key] = new List<hkConfigAttrib>(attribs);
		}

		public T GetAttrib<T>(string key) where T : hkConfigAttrib
		{
			List<hkConfigAttrib> list;
			return m_attribs.TryGetValue(key, out list) ? list.Find(a => a is T) as T : null;
		}
	}
}

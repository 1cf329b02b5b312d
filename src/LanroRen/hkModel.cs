/*
 * The behaviour data the editor shows: files, nodes, states, transitions, events and graphs. Each
 * property lives in a dictionary so that a change is recorded for undo and announced by a
 * "DataChange" message naming the property.
 */
using System;
using System.Collections.Generic;

namespace LanroRen
{
	/// <summary>
	/// Members without an initializer take the previous value plus one, so the aliases share
	/// values: ANY is 0, State 1, Transition 2, BehaviorGraph 3, Blend 4, ADDITIVEBLENDERGENERATOR
	/// 5 (a distinct value, not an alias of Blend), Clip 6. Parsing STATE or
	/// hkBehaviorGraphStateMachineState therefore gives the same member as State.
	/// </summary>
	public enum hkClassEnum
	{
		ANY,
		State,
		STATE = State,
		hkBehaviorGraphStateMachineState = State,
		Transition,
		TRANSITION = Transition,
		hkBehaviorGraphStateMachineTransitionInfo = Transition,
		BehaviorGraph,
		BEHAVIORGRAPH = BehaviorGraph,
		hkbBehaviorGraph = BehaviorGraph,
		Blend,
		BLENDERGENERATOR = Blend,
		ADDITIVEBLENDERGENERATOR,
		Clip,
		CLIPGENERATOR = Clip,
		BehaviorFileReference,
		BEHAVIORREFERENCEGENERATOR = BehaviorFileReference,
		ModifierGenerator,
		CUSTOMGENERATORMODIFIER = ModifierGenerator,
		Generator,
		CUSTOMGENERATOR = Generator,
		Event,
		Modifier,
		hkbAttributeSetting,
		hkbVariableSetting,
		hkbEventSetting,
	}

	public interface hkIRefFileItem
	{
		string Name { get; set; }
	}

	// Nodes that generate a pose and so may be a state's or a blend's child.
	public interface hkIGeneratorCLI { }

	public class hkIRefFileItemComparer : IComparer<hkIRefFileItem>
	{
		/// <summary>
		/// Ordinal and case-insensitive, so "walk" and "Walk" compare equal, and List.Sort may
		/// leave such items in either order.
		/// </summary>
		public int Compare(hkIRefFileItem a, hkIRefFileItem b)
		{
			return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// ParentFile and RefEntryPoint are back makers, so a message raised by this item travels to
	/// whatever file or node is linked to them.
	/// </summary>
	public class hkRefFileItemBase : hkIRefFileItem
	{
		/// <summary>
		/// Holds only values that were set. A missing key reads as the default that each property
		/// passes in, so the defaults live in the properties and not here.
		/// </summary>
		private Dictionary<string, object> m_data = new Dictionary<string, object>();

		public hkRefMakerList<hkRefFile> ParentFile;
		public hkRefMaker<hkBaseNode> RefEntryPoint;

		public hkRefFileItemBase()
		{
			ParentFile = new hkRefMakerList<hkRefFile>(this, true);
			RefEntryPoint = new hkRefMaker<hkBaseNode>(this, true);
		}

		protected V Get<V>(string name, V defaultValue)
		{
			object value;
			// The stored object is unboxed to V, so a value stored under this name with another
			// runtime type throws InvalidCastException instead of falling back to the default.
			return m_data.TryGetValue(name, out value) ? (V)value : defaultValue;
		}

		protected void Set<V>(string name, V value, V defaultValue)
		{
			V old = Get(name, defaultValue);
			// Setting a value equal to the current one does nothing. For example, setting X to 0f
			// on a state where X is unset adds no entry, records no undo step and sends no
			// message.
			if (object.Equals(old, value))
				return;
			// The value is stored before the message is sent, so listeners that read the property
			// see the new value. The recorded inverse sets the old value back through Set itself.
			m_data[name] = value;
			hkUndoSystem.Record(delegate { Set(name, old, defaultValue); });
			if (hkDataStore.DataChangeMessagesEnabled)
				hkRefUtils.Propagate(this, this, new hkRefMessage(name == "ValidCLI" ? "DataChangeDontDirty" : "DataChange", this, name, false));
		}

		public string Name { get { return Get("Name", ""); } set { Set("Name", value, ""); } }

		/// <summary>
		/// Each value goes through Set, so each copied property is recorded for undo and announced.
		/// Values equal to what this item already holds are skipped, and keys this item has that
		/// the other lacks are kept.
		/// </summary>
		internal void CopyDataFrom(hkRefFileItemBase other)
		{
			foreach (KeyValuePair<string, object> pair in other.m_data)
				Set(pair.Key, pair.Value, (object)null);
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class hkRefFile : hkRefFileItemBase
	{
		public hkRefMakerList<hkRefFileItemBase> ChildItems;

		public hkRefFile()
		{
			// A forward list. Deref gives the owner of each linked maker, so its entries are
			// whatever items were linked into it.
			ChildItems = new hkRefMakerList<hkRefFileItemBase>(this, false);
		}

		// Items of exactly the given type whose name contains name ("" for all); depth -1 also
		// searches the files held by this one.
		public List<hkIRefFileItem> EnumItems(Type type, string name, int minDepth, int depth)
		{
			// Only depth -1 searches held files; any other depth looks at direct children only.
			return Enum(type, name, depth, false);
		}

		// As EnumItems, but also takes items of derived or implementing types.
		public List<hkIRefFileItem> LooselyEnumItems(Type type, string name, int minDepth, int depth)
		{
			return Enum(type, name, depth, true);
		}

		// fileIndex picks one held file, -1 all of them.
		public List<hkIRefFileItem> EnumItems(int fileIndex, Type type, string name, int minDepth, int depth)
		{
			List<hkIRefFileItem> list = new List<hkIRefFileItem>();
			// i counts every child, not just files. With children [clip, fileA, fileB], fileIndex
			// 1 picks fileA and 0 picks nothing.
			for (int i = 0; i < ChildItems.RefCount; i++)
			{
				hkRefFile file = ChildItems.Deref(i) as hkRefFile;
				if (file != null && (fileIndex == -1 || fileIndex == i))
					list.AddRange(file.EnumItems(type, name, minDepth, depth));
			}
			return list;
		}

		private List<hkIRefFileItem> Enum(Type type, string name, int depth, bool loosely)
		{
			List<hkIRefFileItem> list = new List<hkIRefFileItem>();
			for (int i = 0; i < ChildItems.RefCount; i++)
			{
				hkRefFileItemBase item = ChildItems.Deref(i);
				// Contains is case-sensitive, and name "" matches every item. A held file is
				// tested like any other item, so it can appear in the result as well as being
				// searched.
				if ((loosely ? type.IsInstanceOfType(item) : item.GetType() == type) && item.Name.Contains(name))
					list.Add(item);
				if (depth == -1 && item is hkRefFile)
					list.AddRange(((hkRefFile)item).Enum(type, name, depth, loosely));
			}
			return list;
		}
	}

	public class hkBaseNode : hkRefFileItemBase
	{
		public hkRefMakerList<hkBaseNode> ParentNodes;

		public hkBaseNode()
		{
			// The back end that parents' child lists link to, as in hkBlend.AddNodeToBlend. A
			// message from this node travels to those parents.
			ParentNodes = new hkRefMakerList<hkBaseNode>(this, true);
		}

		/// <summary>
		/// Classes that don't override this, such as hkAnimation and hkCharacter, report ANY.
		/// </summary>
		public virtual hkClassEnum ClassType { get { return hkClassEnum.ANY; } }
	}

	public class hkEvent : hkBaseNode
	{
		public override hkClassEnum ClassType { get { return hkClassEnum.Event; } }
	}

	public class hkAnimation : hkBaseNode { }

	public class hkCharacter : hkBaseNode
	{
		public hkRefMakerList<hkBehaviorGraph> Behavior;

		public hkCharacter()
		{
			Behavior = new hkRefMakerList<hkBehaviorGraph>(this, false);
		}
	}

	public class hkState : hkBaseNode
	{
		public hkRefMakerList<hkBaseNode> ChildNode;
		public hkRefMakerList<hkTransition> TransitionsIn;
		public hkRefMakerList<hkTransition> TransitionsOut;

		public hkState()
		{
			ChildNode = new hkRefMakerList<hkBaseNode>(this, false);
			// Back makers, so a message that starts at this state also reaches the owners linked
			// to these two lists.
			TransitionsIn = new hkRefMakerList<hkTransition>(this, true);
			TransitionsOut = new hkRefMakerList<hkTransition>(this, true);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.State; } }
		public float X { get { return Get("X", 0f); } set { Set("X", value, 0f); } }
		public float Y { get { return Get("Y", 0f); } set { Set("Y", value, 0f); } }
		/// <summary>
		/// An unset state reads as 100 by 30 at (0, 0). Setting W to 100 on it stores nothing.
		/// </summary>
		public float W { get { return Get("W", 100f); } set { Set("W", value, 100f); } }
		public float H { get { return Get("H", 30f); } set { Set("H", value, 30f); } }
		public bool ValidCLI { get { return Get("ValidCLI", true); } set { Set("ValidCLI", value, true); } }
	}

	public class hkTransition : hkBaseNode
	{
		public hkRefMakerList<hkState> StateFrom;
		public hkRefMakerList<hkState> StateTo;
		public hkRefMakerList<hkEvent> Event;
		public hkRefMakerList<hkBaseNode> TransitionEffect;

		public hkTransition()
		{
			StateFrom = new hkRefMakerList<hkState>(this, false);
			StateTo = new hkRefMakerList<hkState>(this, false);
			Event = new hkRefMakerList<hkEvent>(this, false);
			TransitionEffect = new hkRefMakerList<hkBaseNode>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.Transition; } }
		public bool Multiple { get { return Get("Multiple", false); } set { Set("Multiple", value, false); } }
		public bool DefaultMultiple { get { return Get("DefaultMultiple", false); } set { Set("DefaultMultiple", value, false); } }
		public bool Disabled { get { return Get("Disabled", false); } set { Set("Disabled", value, false); } }
		/// <summary>
		/// Defaults to 0 until set, like the flags above defaulting to false.
		/// </summary>
		public int Priority { get { return Get("Priority", 0); } set { Set("Priority", value, 0); } }
		public bool ValidCLI { get { return Get("ValidCLI", true); } set { Set("ValidCLI", value, true); } }
	}

	// A state machine.
	public class hkBehaviorGraph : hkBaseNode, hkIGeneratorCLI
	{
		public hkRefMakerList<hkState> States;
		public hkRefMakerList<hkTransition> Transitions;
		public hkRefMakerList<hkState> StartState;

		public hkBehaviorGraph()
		{
			States = new hkRefMakerList<hkState>(this, false);
			Transitions = new hkRefMakerList<hkTransition>(this, false);
			StartState = new hkRefMakerList<hkState>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.BehaviorGraph; } }
		/// <summary>
		/// View settings are kept in the model like any other property, so panning and zooming are
		/// recorded for undo and announced.
		/// </summary>
		public float Zoom { get { return Get("Zoom", 1f); } set { Set("Zoom", value, 1f); } }
		public float OffsetX { get { return Get("OffsetX", 0f); } set { Set("OffsetX", value, 0f); } }
		public float OffsetY { get { return Get("OffsetY", 0f); } set { Set("OffsetY", value, 0f); } }
		public bool ValidCLI { get { return Get("ValidCLI", true); } set { Set("ValidCLI", value, true); } }
		// Stand-ins: these answer for the running animation engine, which this program doesn't
		// have, so nothing is ever playing or in transition.
		public bool IsInTransitionCLI { get { return false; } }
		/// <summary>
		/// These return fixed values: index -1 and a null state, so callers never find an active
		/// state or transition.
		/// </summary>
		public int ActiveStateIdxCLI { get { return -1; } }
		public int GetActiveStateIdx() { return -1; }
		public int GetActiveTransitionIdx() { return -1; }
		public hkState GetActiveState(object character) { return null; }
	}

	public class hkBlend : hkBaseNode, hkIGeneratorCLI
	{
		public hkRefMakerList<hkBaseNode> ChildNodes;

		public hkBlend()
		{
			ChildNodes = new hkRefMakerList<hkBaseNode>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.Blend; } }

		public void AddNodeToBlend(hkBaseNode node)
		{
			// Links this blend's forward list to the node's back maker, appending to the end of
			// both. The link is recorded for undo, and "RefAdded" is sent from the blend because
			// it holds the forward side.
			ChildNodes.AddRef(node.ParentNodes);
		}
	}

	public class hkClip : hkBaseNode, hkIGeneratorCLI
	{
		public hkRefMakerList<hkAnimation> Animation;

		public hkClip()
		{
			Animation = new hkRefMakerList<hkAnimation>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.Clip; } }
	}

	public class hkBehaviorFileReference : hkBaseNode, hkIGeneratorCLI
	{
		public hkRefMakerList<hkRefFile> BehaviorFile;

		public hkBehaviorFileReference()
		{
			BehaviorFile = new hkRefMakerList<hkRefFile>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.BehaviorFileReference; } }
	}

	public class hkModifierGenerator : hkBaseNode, hkIGeneratorCLI
	{
		public hkRefMakerList<hkBaseNode> ChildModifier;
		public hkRefMakerList<hkBaseNode> ChildNode;

		public hkModifierGenerator()
		{
			ChildModifier = new hkRefMakerList<hkBaseNode>(this, false);
			ChildNode = new hkRefMakerList<hkBaseNode>(this, false);
		}

		public override hkClassEnum ClassType { get { return hkClassEnum.ModifierGenerator; } }
	}

	public class hkCustomGenerator : hkBaseNode, hkIGeneratorCLI
	{
		public override hkClassEnum ClassType { get { return hkClassEnum.Generator; } }
	}

	public class hkCustomModifier : hkBaseNode
	{
		public override hkClassEnum ClassType { get { return hkClassEnum.Modifier; } }
	}

	public class hkCustomTransitionEffect : hkBaseNode
	{
		/// <summary>
		/// A plain dictionary that bypasses Get and Set, so edits to it are neither recorded for
		/// undo nor announced.
		/// </summary>
		public Dictionary<string, object> CustomNodeParmList = new Dictionary<string, object>();

		public string CustomNodeType { get { return Get("CustomNodeType", ""); } set { Set("CustomNodeType", value, ""); } }
	}
}

/*
 * A dialog that lists references to file items and returns the ones the user picks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkSelectObjectsForm : Form
	{
		public List<hkIRefBase> TargetList = new List<hkIRefBase>();
		public List<hkIRefBase> IgnoreList = new List<hkIRefBase>();
		public List<hkIRefBase> NewSelectionTargets = new List<hkIRefBase>();
		public bool EnableAbort;

		private bool m_allowNone;
		private ListBox m_list = new ListBox();
		private List<hkIRefBase> m_shown = new List<hkIRefBase>();
		private Button m_abort;

		// allowNone adds a "(none)" entry that is picked as a null target; multiSelect lets several
		// entries be picked. The last flag, the class and the file are not used: the caller fills
		// TargetList.
		public hkSelectObjectsForm(string title, bool allowNone, bool multiSelect, bool unused, hkClassEnum classType, hkRefFile file)
		{
			m_allowNone = allowNone;
			Text = title;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			ClientSize = new System.Drawing.Size(300, 400);
			m_list.SelectionMode = multiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
			m_list.SetBounds(10, 10, 280, 345);
			m_list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			Controls.Add(m_list);
			Button ok = AddButton("OK", DialogResult.None, 50);
			ok.Click += OKButton_Click;
			AcceptButton = ok;
			CancelButton = AddButton("Cancel", DialogResult.Cancel, 130);
			m_abort = AddButton("Abort", DialogResult.Abort, 210);
		}

		private Button AddButton(string text, DialogResult result, int x)
		{
			Button b = new Button { Text = text, DialogResult = result, Left = x, Top = 365, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			Controls.Add(b);
			return b;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			m_abort.Visible = EnableAbort;
			if (m_allowNone)
			{
				m_shown.Add(null);
				m_list.Items.Add("(none)");
			}
			foreach (hkIRefBase target in TargetList)
			{
				if (IgnoreList.Contains(target))
					continue;
				m_shown.Add(target);
				m_list.Items.Add(target.OwnerObj);
			}
		}

		private void OKButton_Click(object sender, EventArgs e)
		{
			foreach (int i in m_list.SelectedIndices)
				NewSelectionTargets.Add(m_shown[i]);
			DialogResult = DialogResult.OK;
		}

		// Adds the parent-node reference of each item, whose owner is the item.
		public static void AppendList(List<hkIRefBase> target, List<hkIRefFileItem> items)
		{
			foreach (hkIRefFileItem item in items)
				target.Add(((hkBaseNode)item).ParentNodes);
		}

		// The targets that are the graph or one of its ancestors, which would make a cycle if put
		// under the graph.
		public static List<hkIRefBase> GetCircularDependencies(hkBehaviorGraph graph, List<hkIRefBase> targets)
		{
			List<hkBaseNode> ancestors = new List<hkBaseNode> { graph };
			for (int i = 0; i < ancestors.Count; i++)
			{
				foreach (hkBaseNode parent in ancestors[i].ParentNodes.DerefAllToList())
				{
					if (parent != null && !ancestors.Contains(parent))
						ancestors.Add(parent);
				}
			}
			return targets.FindAll(t => ancestors.Contains(t.OwnerObj as hkBaseNode));
		}

		// Lets the user pick one item of the given type from parent's file; null on cancel.
		public static hkIRefBase PickSingleChild(string parentLabel, hkBaseNode parent, string childLabel, object unused, hkClassEnum classType, Type type, bool allowNone)
		{
			hkRefFile file = parent.ParentFile.Deref(0);
			using (hkSelectObjectsForm f = new hkSelectObjectsForm("Select " + childLabel + " for " + parentLabel, allowNone, false, true, classType, file))
			{
				List<hkIRefFileItem> items = file.LooselyEnumItems(type, "", 1, -1);
				items.Sort(new hkIRefFileItemComparer());
				AppendList(f.TargetList, items);
				if (f.ShowDialog() != DialogResult.OK || f.NewSelectionTargets.Count == 0)
					return null;
				return f.NewSelectionTargets[0];
			}
		}
	}
}

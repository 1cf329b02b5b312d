/*
 * The auto-rename dialog: its settings are the AutoRenameForm config keys, and OK renames the
 * selected states, clips, transitions and events (all of a selected graph's) with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkAutoRenameForm : Form
	{
		private const string k_prefix = "AutoRenameForm.";
		/// <summary>
		/// The keys and labels are matched by index, and OK reads boxes 0 to 3 as the four rename
		/// switches; the last two are only stored.
		/// </summary>
		private static readonly string[] s_checkKeys = { "RenameStatesWithClipNodes", "RenameClipNodes", "RenameTransitions", "RenameEvents", "PersistentlyRenameUsingAnims", "PersistentlyRenameUsingStates" };
		private static readonly string[] s_checkLabels = { "Rename states with clip nodes", "Rename clip nodes", "Rename transitions", "Rename events", "Rename using animations when created", "Rename using states when created" };

		private CheckBox[] m_checks = new CheckBox[s_checkKeys.Length];
		private TextBox m_string1 = new TextBox();
		private TextBox m_string2 = new TextBox();

		public hkAutoRenameForm()
		{
			Text = "Auto-Rename";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new System.Drawing.Size(300, 290);
			int y = 10;
			// Six boxes from y = 10 in steps of 25 leave y at 160, so the two text rows land at
			// 165 and 195, above the buttons at 255.
			for (int i = 0; i < m_checks.Length; i++, y += 25)
			{
				// A box is checked only when the stored value equals a boxed true; a key with no
				// value and no default reads as null and leaves it unchecked.
				m_checks[i] = new CheckBox { Text = s_checkLabels[i], Checked = object.Equals(hkDataStore.Config[k_prefix + s_checkKeys[i]], true), Left = 10, Top = y, Width = 280 };
				Controls.Add(m_checks[i]);
			}
			AddTextBox("Strip prefix:", m_string1, (string)hkDataStore.Config[k_prefix + "String1"], y + 5);
			AddTextBox("Strip suffix:", m_string2, (string)hkDataStore.Config[k_prefix + "String2"], y + 35);
			// OK has no DialogResult of its own, so the dialog stays open until the click handler
			// has finished renaming.
			Button ok = new Button { Text = "OK", Left = 130, Top = 255 };
			ok.Click += OKButton_Click;
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 215, Top = 255 };
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void AddTextBox(string label, TextBox box, string text, int y)
		{
			Controls.Add(new Label { Text = label, Left = 10, Top = y + 3, Width = 80 });
			box.Text = text;
			box.Left = 95;
			box.Top = y;
			box.Width = 195;
			Controls.Add(box);
		}

		public void OKButton_Click(object sender, EventArgs e)
		{
			// The settings are saved before renaming because the rename helpers read the prefix
			// and suffix from String1 and String2 in the config.
			for (int i = 0; i < m_checks.Length; i++)
				hkDataStore.Config[k_prefix + s_checkKeys[i]] = m_checks[i].Checked;
			hkDataStore.Config[k_prefix + "String1"] = m_string1.Text;
			hkDataStore.Config[k_prefix + "String2"] = m_string2.Text;

			// One undo group holds every rename, so a single Undo reverts them all.
			hkUndoSystem.BeginGroup("Auto-Rename");
			List<hkBaseNode> nodes = hkDataStore.Selections.DerefAllToList();
			// The graphs are copied to a list first; enumerating nodes while AddRange grows it
			// would throw. Graphs found inside the added states are not expanded.
			foreach (hkBehaviorGraph graph in nodes.OfType<hkBehaviorGraph>().ToList())
			{
				nodes.AddRange(graph.States.DerefAllToList());
				nodes.AddRange(graph.Transitions.DerefAllToList());
			}
			// Nodes that are neither states nor transitions are skipped.
			foreach (hkBaseNode node in nodes)
			{
				if (node is hkState)
					hkAutoRenameUtils.RenameStateOrClipUsingAnimName((hkState)node, m_checks[0].Checked, m_checks[1].Checked);
				else if (node is hkTransition)
					hkAutoRenameUtils.RenameTransOrEventsUsingStateName((hkTransition)node, m_checks[2].Checked, m_checks[3].Checked);
			}
			hkMessagePump.Send(null, "FixStateWidths");
			hkUndoSystem.EndGroup("Auto-Rename");
			// Setting DialogResult closes the dialog.
			DialogResult = DialogResult.OK;
		}
	}
}

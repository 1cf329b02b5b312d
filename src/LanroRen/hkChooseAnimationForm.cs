/*
 * A dialog that lists the animations of the loaded files and makes a clip for each one chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkChooseAnimationForm : Form
	{
		private ListBox m_list = new ListBox();
		private List<hkAnimation> m_chosen = new List<hkAnimation>();

		// Lists the animations whose name contains filter.
		public hkChooseAnimationForm(string filter, bool multiSelect)
		{
			Text = "Choose Animation";
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			ClientSize = new System.Drawing.Size(300, 400);
			m_list.SelectionMode = multiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
			m_list.SetBounds(10, 10, 280, 345);
			m_list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			List<hkIRefFileItem> anims = hkDataStore.Behaviors.EnumItems(-1, typeof(hkAnimation), filter, 1, -1);
			anims.Sort(new hkIRefFileItemComparer());
			m_list.Items.AddRange(anims.ToArray());
			Controls.Add(m_list);
			Button ok = new Button { Text = "OK", Left = 130, Top = 365, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			ok.Click += OKButton_Click;
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 215, Top = 365, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void OKButton_Click(object sender, EventArgs e)
		{
			foreach (hkAnimation anim in m_list.SelectedItems)
				m_chosen.Add(anim);
			DialogResult = DialogResult.OK;
		}

		// Creates in parentFile a clip named after each animation chosen on OK, playing it, and adds
		// it to clips. After Cancel nothing is chosen, so nothing is created.
		public void CreateMultipleClips(hkRefFile parentFile, List<hkClip> clips)
		{
			foreach (hkAnimation anim in m_chosen)
			{
				hkClip clip = hkDataStore.CreateObject(typeof(hkClip), parentFile, 50) as hkClip;
				clip.Animation.AddRef(anim.ParentNodes);
				clip.Name = anim.Name;
				clips.Add(clip);
			}
		}
	}
}

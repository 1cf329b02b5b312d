/*
 * The strip above the graph view: its first button goes to the parent graph, the second organises
 * states that lie on top of each other. The editor draws the breadcrumb of the current graph
 * itself.
 */
using System;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkBehaviorEditorToolbar : UserControl
	{
		public ToolStrip toolStripBE = new ToolStrip();
		private ToolStripButton m_goToParent = new ToolStripButton("Go To Parent");
		private ToolStripButton m_organize = new ToolStripButton("Organize");
		private hkBehaviorEditor m_editor;

		public hkBehaviorEditorToolbar()
		{
			toolStripBE.Items.Add(m_goToParent);
			toolStripBE.Items.Add(m_organize);
			toolStripBE.Dock = DockStyle.Top;
			Controls.Add(toolStripBE);
			Height = toolStripBE.PreferredSize.Height;
			m_goToParent.Click += delegate { if (m_editor != null) m_editor.ZoomToParent(); };
			m_organize.Click += delegate { hkMessagePump.Send(this, "OrganizeBehaviorEditor"); };
		}

		// The editor the button drives.
		public hkBehaviorEditor Editor
		{
			get { return m_editor; }
			set
			{
				m_editor = value;
				m_editor.SiblingBehaviorEditorToolbar = this;
			}
		}
	}
}

/*
 * The strip above the graph view: its first button goes to the parent graph. The editor draws
 * the breadcrumb of the current graph itself.
 */
using System;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkBehaviorEditorToolbar : UserControl
	{
		public ToolStrip toolStripBE = new ToolStrip();
		private ToolStripButton m_goToParent = new ToolStripButton("Go To Parent");
		private hkBehaviorEditor m_editor;

		public hkBehaviorEditorToolbar()
		{
			toolStripBE.Items.Add(m_goToParent);
			toolStripBE.Dock = DockStyle.Top;
			Controls.Add(toolStripBE);
			Height = toolStripBE.PreferredSize.Height;
			m_goToParent.Click += delegate { if (m_editor != null) m_editor.ZoomToParent(); };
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

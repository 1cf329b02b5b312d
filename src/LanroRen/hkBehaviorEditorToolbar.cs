/*
 * The strip above the graph view: its first button goes to the parent graph, and a label shows
 * the breadcrumb of the current graph.
 */
using System;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkBehaviorEditorToolbar : UserControl
	{
		public ToolStrip toolStripBE = new ToolStrip();
		private ToolStripButton m_goToParent = new ToolStripButton("Go To Parent");
		private ToolStripLabel m_trace = new ToolStripLabel();
		private hkBehaviorEditor m_editor;

		public hkBehaviorEditorToolbar()
		{
			toolStripBE.Items.Add(m_goToParent);
			toolStripBE.Items.Add(m_trace);
			toolStripBE.Dock = DockStyle.Fill;
			Controls.Add(toolStripBE);
			Height = toolStripBE.Height;
			m_goToParent.Click += delegate { if (m_editor != null) m_editor.ZoomToParent(); };
		}

		// The editor the button drives; the breadcrumb follows it each time it paints.
		public hkBehaviorEditor Editor
		{
			get { return m_editor; }
			set
			{
				m_editor = value;
				m_editor.SiblingBehaviorEditorToolbar = this;
				m_editor.Paint += delegate { m_trace.Text = m_editor.TraceParentsString; };
			}
		}
	}
}

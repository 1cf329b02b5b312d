/*
 * The start: a window holding the behaviour editor and its toolbar, a list of the project's
 * animations to drag onto the graph, and an Edit menu with Undo and Settings. The project is one
 * file with an empty root behaviour graph and one animation per file named on the command line.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LanroRen
{
	public static class Program
	{
		/// <summary>
		/// Windows Forms runs its message loop and OLE drag and drop, which the animation list's
		/// DoDragDrop uses, on a single-threaded apartment thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.Run(CreateMainForm(args));
		}

		// The main window; the editor is started by the Load event.
		public static Form CreateMainForm(string[] animationFiles)
		{
			hkRefFile file = new hkRefFile();
			file.Name = "Project";
			// The project file's ParentFile maker joins the data store's Behaviors list, so
			// lookups such as EnumItems over Behaviors can reach the objects created in it below.
			hkDataStore.Behaviors.ChildItems.AddRef(file.ParentFile);
			// CreateObject adds the graph to the file's items under a generated type-and-number
			// name, which the next line replaces.
			hkBehaviorGraph root = (hkBehaviorGraph)hkDataStore.CreateObject(typeof(hkBehaviorGraph), file, 1);
			root.Name = "Root";
			ListBox animations = new ListBox();
			animations.Dock = DockStyle.Left;
			// Only the name part of each path is kept (for example "walk.hka"); the files
			// themselves are not opened.
			foreach (string path in animationFiles)
			{
				hkAnimation anim = (hkAnimation)hkDataStore.CreateObject(typeof(hkAnimation), file, 1);
				anim.Name = Path.GetFileName(path);
				animations.Items.Add(anim);
			}
			animations.MouseDown += delegate(object sender, MouseEventArgs e)
			{
				// IndexFromPoint returns a negative index when the press is below the last item,
				// so no drag starts there.
				int index = animations.IndexFromPoint(e.Location);
				if (index < 0)
					return;
				hkAnimation anim = (hkAnimation)animations.Items[index];
				// The drag carries a reference maker holding the animation's entry point, not the
				// animation object, so the drop target can link to it.
				hkRefMaker<hkBaseNode> dragData = new hkRefMaker<hkBaseNode>();
				dragData.AddRef(anim.RefEntryPoint);
				animations.DoDragDrop(dragData, DragDropEffects.Copy);
			};

			// The receiver answers "GetCurrentFVRoot" with the root graph and every other message
			// with null.
			hkMessagePump.AddReceiver(delegate(object sender, string message, object parm1, object parm2, object parm3)
			{
				if (message == "SelectAllClipsUnderSelectedStates")
					hkDataStore.SelectAllClipsUnderSelectedStates(sender);
				return message == "GetCurrentFVRoot" ? root : null;
			});
			// Registering attributes makes the key appear in Config.Keys; because the default is a
			// bool, the settings dialog shows it as a check box, unchecked until set.
			hkDataStore.Config.SetAttributes("General.ReverseZoomDirection", new hkExposeToUserAttrib(),
				new hkDescriptionAttrib("Reverses the direction the mouse wheel zooms."), new hkDefaultAttrib(false));
			hkScratchPadBar.Attach();

			Form form = new Form();
			form.Text = "Behavior Editor";
			form.Size = new System.Drawing.Size(900, 600);
			// KeyPreview lets the form see key presses before the focused child, so every KeyDown
			// reaches the message pump.
			form.KeyPreview = true;
			form.KeyDown += delegate(object sender, KeyEventArgs e) { hkMessagePump.Send(form, "KeyDown", e); };

			Panel graphView = new Panel();
			graphView.Name = "Graph View";
			graphView.Dock = DockStyle.Fill;
			hkBehaviorEditor editor = new hkBehaviorEditor();
			editor.Dock = DockStyle.Fill;
			graphView.Controls.Add(editor);
			hkBehaviorEditorToolbar toolbar = new hkBehaviorEditorToolbar();
			toolbar.Dock = DockStyle.Top;
			// The setter also points the editor back at this toolbar.
			toolbar.Editor = editor;

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
			ToolStripMenuItem undo = new ToolStripMenuItem("Undo", null, delegate { hkUndoSystem.Undo(); });
			undo.ShortcutKeys = Keys.Control | Keys.Z;
			edit.DropDownItems.Add(undo);
			edit.DropDownItems.Add(new ToolStripMenuItem("Settings...", null, delegate
			{
				// The dialog is modal over the main form and is disposed when it closes, whichever
				// button closed it.
				using (hkConfigForm settings = new hkConfigForm(hkDataStore.Config))
				{
					settings.ShowDialog(form);
				}
			}));
			menu.Items.Add(edit);

			// Docking follows the reverse of adding order, so the menu takes the top edge first,
			// the toolbar sits under it, the list takes the left, and the graph view fills what
			// remains.
			form.Controls.Add(graphView);
			form.Controls.Add(animations);
			form.Controls.Add(toolbar);
			form.Controls.Add(menu);
			form.MainMenuStrip = menu;
			form.Load += delegate
			{
				hkMessagePump.Send(null, "ConfigInit");
				hkMessagePump.Send(null, "ConfigLoaded");
				hkMessagePump.Send(null, "ShowGraphView");
			};
			return form;
		}
	}
}

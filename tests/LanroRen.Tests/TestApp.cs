using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LanroRen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanroRen.Tests
{
	// The started program, made once: its window, editor and root graph. Each test begins with an
	// empty root graph selected.
	public static class TestApp
	{
		public static Form Form;
		public static hkBehaviorEditor Editor;
		public static hkBehaviorGraph Root;

		public static void Start()
		{
			if (Form == null)
			{
				Form = Program.CreateMainForm(new[] { "anims/Walk.hkx", "anims/Run.hkx" });
				Form.Show();
				Application.DoEvents();
				Editor = Find<hkBehaviorEditor>(Form);
				Root = (hkBehaviorGraph)hkDataStore.Behaviors.EnumItems(-1, typeof(hkBehaviorGraph), "Root", 1, -1)[0];
			}
			Hold(Keys.None);
			hkUndoSystem.BeginGroup("Reset");
			foreach (hkBaseNode n in Root.States.DerefAllToList())
				hkDataStore.DeleteObject(n);
			foreach (hkBaseNode n in Root.Transitions.DerefAllToList())
				hkDataStore.DeleteObject(n);
			hkDataStore.SelectSingleObject(null, Root);
			hkUndoSystem.EndGroup();
			Assert.Same(Root, Editor.CurrentBehaviorGraph);
		}

		public static T Find<T>(Control parent) where T : Control
		{
			foreach (Control c in parent.Controls)
			{
				T found = c as T ?? Find<T>(c);
				if (found != null)
					return found;
			}
			return null;
		}

		public static Control FindText(Control parent, string text)
		{
			foreach (Control c in parent.Controls)
			{
				if (c.Text == text)
					return c;
			}
			return null;
		}

		// The editor drawn by its own OnPaint.
		public static Bitmap Render()
		{
			Bitmap bmp = new Bitmap(Editor.Width, Editor.Height);
			using (Graphics g = Graphics.FromImage(bmp))
				Call("OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, bmp.Width, bmp.Height)));
			return bmp;
		}

		public static bool SamePixels(Bitmap a, Bitmap b)
		{
			for (int y = 0; y < a.Height; y++)
			{
				for (int x = 0; x < a.Width; x++)
				{
					if (a.GetPixel(x, y) != b.GetPixel(x, y))
						return false;
				}
			}
			return true;
		}

		// Calls a member of the editor that only the window system reaches, such as OnMouseDown.
		public static object Call(string method, params object[] args)
		{
			foreach (MethodInfo m in typeof(hkBehaviorEditor).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (m.Name == method && m.GetParameters().Length == args.Length)
					return m.Invoke(Editor, args);
			}
			throw new MissingMethodException(method);
		}

		// Holds the given modifier keys down as far as Control.ModifierKeys can tell.
		public static void Hold(Keys modifiers)
		{
			Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
			object keyboard = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			byte[] table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
			table[0x10] = (byte)((modifiers & Keys.Shift) != 0 ? 0x80 : 0);
			table[0x11] = (byte)((modifiers & Keys.Control) != 0 ? 0x80 : 0);
			table[0x12] = (byte)((modifiers & Keys.Alt) != 0 ? 0x80 : 0);
			Assert.Equal(modifiers, Control.ModifierKeys);
		}

		// A press, a move through the middle to the end point, and a release.
		public static void Drag(MouseButtons button, int x1, int y1, int x2, int y2)
		{
			Call("OnMouseDown", new MouseEventArgs(button, 1, x1, y1, 0));
			Call("OnMouseMove", new MouseEventArgs(button, 0, x1 + 1, y1 + 1, 0));
			Call("OnMouseMove", new MouseEventArgs(button, 0, (x1 + x2) / 2, (y1 + y2) / 2, 0));
			Call("OnMouseMove", new MouseEventArgs(button, 0, x2, y2, 0));
			Call("OnMouseUp", new MouseEventArgs(button, 1, x2, y2, 0));
		}

		public static void Click(MouseButtons button, int x, int y)
		{
			Call("OnMouseDown", new MouseEventArgs(button, 1, x, y, 0));
			Call("OnMouseUp", new MouseEventArgs(button, 1, x, y, 0));
		}

		// A right-button click at (x, y), which opens the editor's context menu, then a click on its
		// item named item once the menu is open, as the menu's own mouse release does it.
		public static void ContextMenu(int x, int y, string item)
		{
			MenuItem clicked = null;
			EventHandler idle = null;
			idle = delegate
			{
				object tracker = typeof(Control).GetProperty("ActiveTracker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
				if (tracker == null)
					return;
				Application.Idle -= idle;
				Menu menu = (Menu)tracker.GetType().GetField("TopMenu").GetValue(tracker);
				tracker.GetType().GetMethod("Deactivate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(tracker, null);
				foreach (MenuItem mi in menu.MenuItems)
				{
					if (mi.Text == item && mi.Enabled)
						clicked = mi;
				}
				if (clicked != null)
					clicked.PerformClick();
			};
			Application.Idle += idle;
			Click(MouseButtons.Right, x, y);
			Application.Idle -= idle;
			Assert.True(clicked != null, "no enabled item " + item);
		}

		// Answers the next dialog of type T, once it is open, with answer.
		public static void Answer<T>(Action<T> answer) where T : Form
		{
			EventHandler idle = null;
			idle = delegate
			{
				foreach (Form f in Application.OpenForms)
				{
					if (f is T && f.Visible)
					{
						Application.Idle -= idle;
						answer((T)f);
						return;
					}
				}
			};
			Application.Idle += idle;
		}

		public static object Message(string message, object parm1 = null)
		{
			return hkMessagePump.Send(null, message, parm1);
		}

		// Gives the state a new behaviour graph as its child.
		public static hkBehaviorGraph NestGraph(hkState state)
		{
			hkUndoSystem.BeginGroup("Nest");
			hkBehaviorGraph inner = (hkBehaviorGraph)hkDataStore.AddNewNodeToState(state, hkClassEnum.BehaviorGraph, true);
			hkUndoSystem.EndGroup();
			return inner;
		}

		public static hkState AddState(float x, float y)
		{
			hkUndoSystem.BeginGroup("Add");
			hkState s = hkDataStore.CreateState(Root, x, y, true);
			hkUndoSystem.EndGroup();
			return s;
		}
	}
}

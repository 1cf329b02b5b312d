using System;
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

		public static hkState AddState(float x, float y)
		{
			hkUndoSystem.BeginGroup("Add");
			hkState s = hkDataStore.CreateState(Root, x, y, true);
			hkUndoSystem.EndGroup();
			return s;
		}
	}
}

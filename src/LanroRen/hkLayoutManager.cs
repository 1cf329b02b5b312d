/*
 * Keeps the panels of the main window by name, so the editor can find the panel it is shown in
 * ("Graph View") and bring it forward.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
	public static class hkLayoutManager
	{
		private static Dictionary<string, Control> s_controls = new Dictionary<string, Control>();

		// Registers the control under its Name and brings it into view.
		public static void Attach(Control control)
		{
			if (control == null)
				return;
			s_controls[control.Name] = control;
			control.Show();
			control.BringToFront();
		}

		public static Control FindControl(string name)
		{
			Control control;
			return s_controls.TryGetValue(name, out control) ? control : null;
		}
	}
}

/*
 * The selection history: a copy of the selection is kept each time it changes, so the editor can
 * go back to the last selection that reached into a graph.
 */
using System.Collections.Generic;

namespace LanroRen
{
	public static class hkScratchPadBar
	{
		public static List<hkSelection> BackList = new List<hkSelection>();

		public static void Attach()
		{
			hkMessagePump.AddReceiver(OnMessage);
		}

		private static object OnMessage(object sender, string message, object parm1, object parm2, object parm3)
		{
			if (message == "SelectionChange")
			{
				bool undoWasOn = hkUndoSystem.Disable();
				hkSelection copy = new hkSelection();
				copy.SelectFromScratch(hkDataStore.Selections.DerefAllToList(), hkDataStore.SelectionTrace.DerefAllToList());
				BackList.Add(copy);
				hkUndoSystem.Enable(undoWasOn);
			}
			return null;
		}
	}
}

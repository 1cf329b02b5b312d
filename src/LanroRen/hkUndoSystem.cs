/*
 * Undo for the data model. Every change made while a group is open records its inverse; the
 * outermost EndGroup closes the group and sends "EndOuterUndo", and Undo replays the last group's
 * inverses in reverse order, then sends "EndOuterUndo" and "Undo".
 */
using System;
using System.Collections.Generic;

namespace LanroRen
{
	public static class hkUndoSystem
	{
		private class Group
		{
			public string Name;
			public List<Action> Inverses = new List<Action>();
		}

		private static bool s_enabled = true;
		private static bool s_doingUndo;
		private static bool s_collecting;
		private static int s_depth;
		private static Group s_current;
		private static List<Group> s_groups = new List<Group>();

		public static bool DoingUndo { get { return s_doingUndo; } }

		// Disable returns whether undo was enabled before, for Enable to restore.
		public static bool Disable()
		{
			bool previous = s_enabled;
			s_enabled = false;
			return previous;
		}

		public static void Enable(bool enable = true)
		{
			s_enabled = enable;
		}

		internal static void Record(Action inverse)
		{
			if (s_enabled && !s_doingUndo && s_current != null)
				s_current.Inverses.Add(inverse);
		}

		public static void BeginGroup(string name)
		{
			if (s_depth++ == 0)
				s_current = new Group { Name = name };
		}

		public static void EndGroup(string name = null)
		{
			if (s_depth == 0 || --s_depth > 0)
				return;
			if (s_current.Inverses.Count > 0)
				s_groups.Add(s_current);
			s_current = null;
			hkMessagePump.Send(null, "EndOuterUndo");
		}

		// A mouse gesture opens one group the first time it changes something and keeps it open
		// until EndCollecting.
		public static void BeginCollecting(string name)
		{
			if (s_collecting)
				return;
			s_collecting = true;
			BeginGroup(name);
		}

		public static void EndCollecting()
		{
			if (!s_collecting)
				return;
			s_collecting = false;
			EndGroup();
		}

		// Reopens the last group when it has the given name, so repeated steps undo together.
		public static void MaybeContinueLastGroup(string name)
		{
			if (s_depth == 0 && s_groups.Count > 0 && s_groups[s_groups.Count - 1].Name == name)
			{
				s_current = s_groups[s_groups.Count - 1];
				s_groups.RemoveAt(s_groups.Count - 1);
				s_depth = 1;
			}
			else
			{
				BeginGroup(name);
			}
		}

		public static void Undo()
		{
			if (s_depth > 0 || s_groups.Count == 0)
				return;
			Group g = s_groups[s_groups.Count - 1];
			s_groups.RemoveAt(s_groups.Count - 1);
			s_doingUndo = true;
			try
			{
				for (int i = g.Inverses.Count - 1; i >= 0; i--)
					g.Inverses[i]();
				hkMessagePump.Send(null, "EndOuterUndo");
			}
			finally
			{
				s_doingUndo = false;
			}
			hkMessagePump.Send(null, "Undo");
		}
	}

	public delegate object hkMessageHandler(object sender, string message, object parm1, object parm2, object parm3);

	// Hands each message to every receiver in the order they were added; the first non-null answer
	// is returned.
	public static class hkMessagePump
	{
		private static List<hkMessageHandler> s_receivers = new List<hkMessageHandler>();

		public static void AddReceiver(hkMessageHandler receiver)
		{
			s_receivers.Add(receiver);
		}

		public static object Send(object sender, string message, object parm1 = null, object parm2 = null, object parm3 = null)
		{
			object result = null;
			foreach (hkMessageHandler receiver in s_receivers.ToArray())
			{
				object answer = receiver(sender, message, parm1, parm2, parm3);
				if (result == null)
					result = answer;
			}
			return result;
		}
	}
}

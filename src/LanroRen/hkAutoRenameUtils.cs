/*
 * Renames states and clips after their animation, and transitions and events after the states a
 * transition joins.
 */
using System;

namespace LanroRen
{
	public static class hkAutoRenameUtils
	{
		// The name is the state's clip's animation name, with the prefix AutoRenameForm.String1 and
		// the suffix AutoRenameForm.String2 cut off where present. A state whose child is not a clip
		// with an animation is left alone.
		public static void RenameStateOrClipUsingAnimName(hkState state, bool renameState, bool renameClip)
		{
			hkClip clip = state.ChildNode.QuickDeref(0) as hkClip;
			hkAnimation anim = clip == null ? null : clip.Animation.QuickDeref(0);
			if (anim == null)
				return;
			string name = anim.Name;
			string prefix = Convert.ToString(hkDataStore.Config["AutoRenameForm.String1"]);
			string suffix = Convert.ToString(hkDataStore.Config["AutoRenameForm.String2"]);
			if (name.StartsWith(prefix))
				name = name.Substring(prefix.Length);
			if (name.EndsWith(suffix))
				name = name.Substring(0, name.Length - suffix.Length);
			if (renameState)
				state.Name = name;
			if (renameClip)
				clip.Name = name;
		}

		// A transition from A to B is named "A_to_B", its event "to_B". A wild-card transition, which
		// has no from state, counts as coming from "Any".
		public static void RenameTransOrEventsUsingStateName(hkTransition t, bool renameTransition, bool renameEvent)
		{
			string from = t.StateFrom.RefCount > 0 ? t.StateFrom.Deref(0).Name : "Any";
			string to = t.StateTo.Deref(0).Name;
			if (renameTransition)
				t.Name = from + "_to_" + to;
			if (renameEvent && t.Event.RefCount > 0)
				t.Event.Deref(0).Name = "to_" + to;
		}
	}
}

/*
 * Checks workspace snapshots for this plugin's six popup menus and plans which ones are missing.
 * Build either stops early, with a true flag, a message and a null list, or returns false, an
 * empty message and one entry for each workspace and expected UID that has no reference. Only
 * references in the owned menu group are counted. Empty or repeated workspace ids, unknown owned
 * UIDs and duplicated UIDs stop the plan.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Plugin
{
	internal static class WorkspacePopMenuPlanner
	{
		internal const string OwnedMenuGroup = "CADROAD2";

		internal static readonly string[] ExpectedPopupUids =
		{
			"CADROAD2_MENU_1",
			"CADROAD2_MENU_2",
			"CADROAD2_MENU_3",
			"CADROAD2_MENU_4",
			"CADROAD2_MENU_5",
			"CADROAD2_MENU_6"
		};

		/// <summary>
		/// All name comparisons ignore case. For example, a workspace holding MENU_1 through MENU_5
		/// once each yields one missing entry, MENU_6, while MENU_6 listed twice stops the plan.
		/// </summary>
		internal static WorkspacePopMenuPlan Build(WorkspacePopMenuSnapshot[] workspaces)
		{
			if (workspaces == null || workspaces.Length == 0)
			{
				return new WorkspacePopMenuPlan(
					true,
					"No main-CUI workspace was found.",
					null);
			}

			HashSet<string> workspaceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<MissingWorkspacePopMenu> missing = new List<MissingWorkspacePopMenu>();
			for (int index = 0; index < workspaces.Length; index++)
			{
				WorkspacePopMenuSnapshot workspace = workspaces[index];
				// Workspace ids must be unique ignoring case, so "Drafting" and "DRAFTING" count
				// as a duplicate.
				if (workspace == null
					|| workspace.WorkspaceId.Length == 0
					|| !workspaceIds.Add(workspace.WorkspaceId))
				{
					return new WorkspacePopMenuPlan(
						true,
						"Workspace identity is empty or duplicated.",
						null);
				}

				Dictionary<string, int> counts = new Dictionary<string, int>(
					StringComparer.OrdinalIgnoreCase);
				for (int reference = 0; reference < workspace.References.Length; reference++)
				{
					WorkspacePopMenuReference value = workspace.References[reference];
					if (value == null || !value.MenuGroup.Equals(
						OwnedMenuGroup,
						StringComparison.OrdinalIgnoreCase))
						continue;

					if (!IsExpected(value.PopupUid))
						return new WorkspacePopMenuPlan(
							true,
							"Workspace '" + workspace.WorkspaceName
							+ "' contains an unknown " + OwnedMenuGroup + " popup UID.",
							null);

					int count;
					// TryGetValue leaves count at 0 when the UID is new, so the first sighting
					// stores 1.
					counts.TryGetValue(value.PopupUid, out count);
					counts[value.PopupUid] = count + 1;
				}

				for (int expected = 0; expected < ExpectedPopupUids.Length; expected++)
				{
					string popupUid = ExpectedPopupUids[expected];
					int count;
					counts.TryGetValue(popupUid, out count);
					if (count > 1)
						return new WorkspacePopMenuPlan(
							true,
							"Workspace '" + workspace.WorkspaceName
							+ "' contains duplicate " + popupUid + ".",
							null);
					if (count == 0)
						missing.Add(new MissingWorkspacePopMenu(
							workspace.WorkspaceId,
							workspace.WorkspaceName,
							popupUid));
				}
			}

			return new WorkspacePopMenuPlan(false, string.Empty, missing.ToArray());
		}

		/// <summary>
		/// Owned references whose UID is not one of the six expected ones make Build stop.
		/// </summary>
		private static bool IsExpected(string uid)
		{
			for (int index = 0; index < ExpectedPopupUids.Length; index++)
			{
				if (ExpectedPopupUids[index].Equals(
					uid,
					StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
	}
}

/*
 * Carries the results of checking workspaces for pop-up menu references. A snapshot holds one
 * workspace's referenced pairs of menu group and popup ID, and a missing entry names a popup
 * absent from a workspace. A plan combines an ambiguity flag, a diagnostic text and the missing
 * entries, and derives from them whether anything needs changing.
 */
namespace CadRoadReferenceCenterline.Plugin
{
	internal sealed class WorkspacePopMenuPlan
	{
		internal WorkspacePopMenuPlan(
			bool isAmbiguous,
			string diagnostic,
			MissingWorkspacePopMenu[] missing)
		{
			IsAmbiguous = isAmbiguous;
			Diagnostic = diagnostic ?? string.Empty;
			// Null inputs are normalised so that IsAlreadyValid can read Missing.Length and
			// callers never receive null.
			Missing = missing ?? new MissingWorkspacePopMenu[0];
		}

		internal bool IsAmbiguous { get; private set; }
		internal string Diagnostic { get; private set; }
		internal MissingWorkspacePopMenu[] Missing { get; private set; }

		internal bool IsAlreadyValid
		{
			// Nothing needs changing only when the check was unambiguous and found no missing
			// popup.
			get { return !IsAmbiguous && Missing.Length == 0; }
		}
	}

	internal sealed class WorkspacePopMenuSnapshot
	{
		internal WorkspacePopMenuSnapshot(
			string workspaceId,
			string workspaceName,
			WorkspacePopMenuReference[] references)
		{
			WorkspaceId = workspaceId;
			WorkspaceName = workspaceName;
			// The array is stored as passed, not copied.
			References = references;
		}

		internal string WorkspaceId { get; private set; }
		internal string WorkspaceName { get; private set; }
		internal WorkspacePopMenuReference[] References { get; private set; }
	}

	internal sealed class WorkspacePopMenuReference
	{
		internal WorkspacePopMenuReference(string menuGroup, string popupUid)
		{
			MenuGroup = menuGroup;
			PopupUid = popupUid;
		}

		internal string MenuGroup { get; private set; }
		internal string PopupUid { get; private set; }
	}

	internal sealed class MissingWorkspacePopMenu
	{
		internal MissingWorkspacePopMenu(
			string workspaceId,
			string workspaceName,
			string popupUid)
		{
			WorkspaceId = workspaceId;
			WorkspaceName = workspaceName;
			PopupUid = popupUid;
		}

		internal string WorkspaceId { get; private set; }
		internal string WorkspaceName { get; private set; }
		internal string PopupUid { get; private set; }
	}
}

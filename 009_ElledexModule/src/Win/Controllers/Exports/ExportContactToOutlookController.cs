/*
 * Adds a contact-list menu through which the current user manages the export of contacts to
 * Outlook. One single-choice action holds nested items, and a switch routes each pick to a
 * handler. Each handler loads the user's ContactExportToOutlookSettings in its own object space,
 * changes it and commits. The saved criterion string decides which contacts the export covers, and
 * the run itself is handed to ExportContactToOutlookWorkerController on the main frame. When no
 * settings exist the export counts as off, and several handlers then only show a note.
 */
using System;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.XtraGrid.Views.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using LlamachantFramework.Module;

namespace Elledex.Module.Win.Controllers.Exports;

public class ExportContactToOutlookController : BusinessObjectListViewController<Contact>
{
	public static readonly string ListViewId = $"{Contact.ListViewId}_ContactExport";
	private SingleChoiceAction ShowContactExportToOutlookSettings;
	private ChoiceActionItem StartContactToOutlookExport;
	private ChoiceActionItem SetContactExportToOutlookSettings;
	private ChoiceActionItem RemoveContactExportFilterToOutlookSettings;
	private ChoiceActionItem ShowFilteredContacts;
	private ChoiceActionItem OutlookContactFolderSettings;
	private ChoiceActionItem OutlookContactFolderSettingsShowFolder;
	private ChoiceActionItem OutlookContactFolderSettingsSetFolder;
	private ChoiceActionItem OutlookContactFolderSettingsClearFolder;
	private const string STR_View_Caption = "Kontakte Export";

	public ExportContactToOutlookController()
	{
		// The id joins the class name and the field name, so it is unique to this controller.
		// ShowItemsOnClick opens the item list on click, so every Execute carries a picked item.
		ShowContactExportToOutlookSettings = new(this, $"{this.GetType().Name}.{nameof(ShowContactExportToOutlookSettings)}", PredefinedCategory.Edit)
		{
			Caption = STR_View_Caption,
			ImageName = "OutlookExport",
			ItemType = SingleChoiceActionItemType.ItemIsMode,
			ShowItemsOnClick = true
		};
		ShowContactExportToOutlookSettings.Execute += ShowExportContactToOutlookSettings_Execute;

		// Items carry null data, and the switch identifies them by reference, so captions can
		// change without breaking routing.
		StartContactToOutlookExport = new("Export starten", null)
		{
			ImageName = "OutlookExport"
		};

		SetContactExportToOutlookSettings = new("Filter speichern", null)
		{
			ImageName = "QuickFilter",
			BeginGroup = true
		};

		ShowFilteredContacts = new("Kontakte anzeigen", null)
		{
			ImageName = "BO_Contact"
		};

		OutlookContactFolderSettings = new("Outlook Kontakte-Ordner", null)
		{
			ImageName = "ContactFolder",
			BeginGroup = true
		};
		OutlookContactFolderSettingsShowFolder = new("Anzeigen", null)
		{
			ImageName = "Action_ShowItemOnDashboard"
		};
		OutlookContactFolderSettingsSetFolder = new("Ordner festlegen", null)
		{
			ImageName = "ContactFolder",
			BeginGroup = true
		};
		OutlookContactFolderSettingsClearFolder = new("Auf Standard-Ordner zurücksetzen", null)
		{
			ImageName = "Action_Clear_Settings"
		};


		RemoveContactExportFilterToOutlookSettings = new("Keine Kontakte", null)
		{
			ImageName = "ClearFilter",
			BeginGroup = true
		};

		// The order of the Add calls sets the menu order, and BeginGroup starts a separated group.
		// The folder items are nested under OutlookContactFolderSettings, which has no handler of
		// its own.
		ShowContactExportToOutlookSettings.Items.Add(StartContactToOutlookExport);
		ShowContactExportToOutlookSettings.Items.Add(SetContactExportToOutlookSettings);
		ShowContactExportToOutlookSettings.Items.Add(ShowFilteredContacts);
		ShowContactExportToOutlookSettings.Items.Add(OutlookContactFolderSettings);
		ShowContactExportToOutlookSettings.Items.Add(RemoveContactExportFilterToOutlookSettings);

		OutlookContactFolderSettings.Items.Add(OutlookContactFolderSettingsShowFolder);
		OutlookContactFolderSettings.Items.Add(OutlookContactFolderSettingsSetFolder);
		OutlookContactFolderSettings.Items.Add(OutlookContactFolderSettingsClearFolder);
	}

	protected override void OnActivated()
	{
		base.OnActivated();
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
	}

	private void ShowExportContactToOutlookSettings_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
	{
		// Matching is by reference. The parent folder item and any unknown item yield null, so
		// nothing runs. ShowContacts is wrapped in a lambda because it needs the event args to set
		// ShowViewParameters.
		Action action = e.SelectedChoiceActionItem switch
		{
			var _ when e.SelectedChoiceActionItem == StartContactToOutlookExport => StartExport,
			var _ when e.SelectedChoiceActionItem == SetContactExportToOutlookSettings => SetFilter,
			var _ when e.SelectedChoiceActionItem == RemoveContactExportFilterToOutlookSettings => ClearFilter,
			var _ when e.SelectedChoiceActionItem == ShowFilteredContacts => () => ShowContacts(e),
			var _ when e.SelectedChoiceActionItem == OutlookContactFolderSettingsSetFolder => SetOutlookContactFolderPath,
			var _ when e.SelectedChoiceActionItem == OutlookContactFolderSettingsShowFolder => ShowOutlookContactFolderPath,
			var _ when e.SelectedChoiceActionItem == OutlookContactFolderSettingsClearFolder => ClearOutlookContactFolder,
			_ => null
		};
		try
		{
			action?.Invoke();
		}
		catch (Exception e_)
		{
			// Any exception from a handler goes to ShowAndThrowUserFriendlyException rather than
			// ending silently here.
			e_.ShowAndThrowUserFriendlyException();
		}
	}

	private void StartExport()
	{
		// A missing frame, view or object space counts the same as missing settings.
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = Frame?.View?.ObjectSpace?.GetCurrentUserContactExportToOutlookSettings();
		if (LcontactExportToOutlookSettings == null)
		{
			ShowDeactivatedMsg();
			return;
		}
		// The worker controller is looked up on FrameMain, not on this frame. If it is absent,
		// nothing happens and no message is shown.
		ExportContactToOutlookWorkerController? LcontactToOutlookWorkerController = FrameMain?.GetController<ExportContactToOutlookWorkerController>();
		LcontactToOutlookWorkerController?.StartWorker();
	}

	/// <summary>
	/// Opens a list of the contacts the saved export filter selects, i.e. the contacts the export
	/// writes to Outlook. Without saved settings the export is off and a note is shown instead.
	/// </summary>
	private void ShowContacts(SingleChoiceActionExecuteEventArgs e)
	{
		// On success this object space is not disposed, because the collection source and the list
		// view built from it use it. It is disposed only on the early return.
		IObjectSpace LobjectSpace = Application.CreateObjectSpace(typeof(Contact));
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		if (LcontactExportToOutlookSettings.IsNull())
		{
			LobjectSpace.Dispose();
			ShowDeactivatedMsg();
			return;
		}
		string LlistViewId = Application.GetListViewId(typeof(Contact));
		var LcollectionSource = Application.CreateCollectionSource(LobjectSpace, typeof(Contact), LlistViewId);
		// An empty criterion adds no filter, so every contact is listed. This matches SetFilter's
		// warning that an empty filter exports all contacts. The fixed key means a later
		// assignment replaces this filter rather than adding to it.
		if (!LcontactExportToOutlookSettings.Criterion.IsEmpty())
			LcollectionSource.Criteria[nameof(ContactExportToOutlookSettings)] = DevExpress.Data.Filtering.CriteriaOperator.Parse(LcontactExportToOutlookSettings.Criterion);
		e.ShowViewParameters.CreatedView = Application.CreateListView(LlistViewId, LcollectionSource, true);
		e.ShowViewParameters.TargetWindow = TargetWindow.NewWindow;
	}

	private void SetFilter()
	{
		// Combines the view's criteria with the grid's own filter into one string, which becomes
		// the saved export filter.
		string LcriteriaAndGridViewFilter = View.GetCriteriaAndGridViewFilter();
		// The count is the grid's current DataRowCount. For example, with 120 rows shown and
		// filter "[City] = 'X'", the question names 120 contacts and then shows the filter after a
		// blank line.
		string LrecordCountQuestion = $"Möchten Sie wirklich {View.TryGetGridView().DataRowCount} Kontakte nach Outlook exportieren?";
		if (LcriteriaAndGridViewFilter.IsEmpty())
			LrecordCountQuestion = $"Sie haben keinen Filter für den Kontakte Export definiert und es werden alle Kontakte exportiert!{Environment.NewLine}{Environment.NewLine}{LrecordCountQuestion}";
		else
		{
			LrecordCountQuestion = $"{LrecordCountQuestion}{Environment.NewLine}{Environment.NewLine}Filter: {LcriteriaAndGridViewFilter}";
		}
		if (LrecordCountQuestion.ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			return;
		using IObjectSpace LobjectSpace = Application.CreateObjectSpace<ContactExportToOutlookSettings>();
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		// The first save creates the settings. GetObject is needed because the current user object
		// belongs to another object space and must be bound in this one.
		if (LcontactExportToOutlookSettings.IsNull())
		{
			LcontactExportToOutlookSettings = LobjectSpace.CreateObject<ContactExportToOutlookSettings>();
			LcontactExportToOutlookSettings.User = LobjectSpace.GetObject<ApplicationUser>((ApplicationUser)SecuritySystem.CurrentUser);
		}
		// An empty string is stored as is and means "export all contacts", as the prompt above
		// warns.
		LcontactExportToOutlookSettings.Criterion = LcriteriaAndGridViewFilter;
		LobjectSpace.CommitChanges();
	}

	private void SetOutlookContactFolderPath()
	{
		using IObjectSpace LobjectSpace = Application.CreateObjectSpace<ContactExportToOutlookSettings>();
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		if (LcontactExportToOutlookSettings.IsNull())
		{
			ShowDeactivatedMsg();
			return;
		}
		// SelectOutlookContactFolder may change the settings. The commit that follows persists
		// whatever it set.
		LcontactExportToOutlookSettings.SelectOutlookContactFolder();
		LobjectSpace.CommitChanges();
	}
	private void ShowOutlookContactFolderPath()
	{
		using IObjectSpace LobjectSpace = Application.CreateObjectSpace<ContactExportToOutlookSettings>();
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		if (LcontactExportToOutlookSettings.IsNull())
		{
			ShowDeactivatedMsg();
			return;
		}
		LcontactExportToOutlookSettings.ShowOutlookContactFolder();
	}

	private void ClearOutlookContactFolder()
	{
		using IObjectSpace LobjectSpace = Application.CreateObjectSpace<ContactExportToOutlookSettings>();
		ContactExportToOutlookSettings? LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		// The checks short-circuit in order. Missing settings or an empty FolderEntryId return
		// silently before any prompt, and the prompt appears only when a folder has been chosen.
		if (LcontactExportToOutlookSettings.IsNull() || LcontactExportToOutlookSettings.FolderEntryId.IsEmpty() ||
			$"Möchten Sie wirklich den aktuellen Ordner '{LcontactExportToOutlookSettings.OutlookContactFolderPath}' auf den persönlichen Kontakteordner zurücksetzen? {Environment.NewLine}{Environment.NewLine}Hinweis: Exportierte Kontakte werden nicht gelöscht.".ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			return;

		// All three folder fields are cleared together, which the prompt describes as resetting to
		// the personal contact folder.
		LcontactExportToOutlookSettings.FolderEntryId = null;
		LcontactExportToOutlookSettings.FolderStoreId = null;
		LcontactExportToOutlookSettings.OutlookContactFolderPath = null;
		LobjectSpace.CommitChanges();
	}

	private void ClearFilter()
	{
		using IObjectSpace LobjectSpace = Application.CreateObjectSpace<ContactExportToOutlookSettings>();
		var LcontactExportToOutlookSettings = LobjectSpace.GetCurrentUserContactExportToOutlookSettings();
		if (LcontactExportToOutlookSettings.IsNotNull())
		{
			if ("Der Kontakte Export wird deaktiviert. Alle aus Elledex exportierten Kontakte werden aus ihrem persönlichen Outlook Kontakteorder entfernt.".ShowMsgBox(MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
				return;
			// "[Oid] is null" matches no contact. It is committed before StartExport so that the
			// worker, which reads the settings through another object space, runs with an empty
			// selection.
			LcontactExportToOutlookSettings.Criterion = "[Oid] is null";
			LobjectSpace.CommitChanges();
			this.StartExport();
		}
		// Deletion follows the export start. When no settings existed, this deletes nothing and
		// the commit has no changes to save.
		LcontactExportToOutlookSettings?.Delete();
		LobjectSpace.CommitChanges();
	}

	/// <summary>
	/// The message quotes the caption of the filter-saving item, so the text stays consistent if
	/// that caption changes.
	/// </summary>
	private void ShowDeactivatedMsg()
	{
		$"Es ist kein Kontakte-Filter für den Export nach Outlook definiert. Setzen Sie erst einen Filter in einer Kontakte-Ansicht und speichern Sie diesen über '{SetContactExportToOutlookSettings.Caption}'.".ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
}

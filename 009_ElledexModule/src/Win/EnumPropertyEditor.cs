namespace Elledex.Module.Win;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

using Elledex.Extensions;

using System.ComponentModel;

/// <summary>
/// Sorts the items in the enum property editor control bound to an enum property by descriptions.
/// On open, blank (null) values always stay at the top of the list, while actual values are sorted by description.
/// </summary>
public class EnumPropertyEditor : DevExpress.ExpressApp.Win.Editors.EnumPropertyEditor
{
	public EnumPropertyEditor(Type objectType, IModelMemberViewItem model)
		: base(objectType, model) { }

	/// <summary>
	/// Removing before adding keeps one handler per repository item even if setup runs repeatedly.
	/// </summary>
	protected override void SetupRepositoryItem(DevExpress.XtraEditors.Repository.RepositoryItem item)
	{
		base.SetupRepositoryItem(item);

		var repo = item as RepositoryItemImageComboBox;
		if (repo is not null)
		{
			// Ensure single subscription
			repo.QueryPopUp -= OnQueryPopUp;
			repo.QueryPopUp += OnQueryPopUp;
		}
	}

	private static void OnQueryPopUp(object sender, CancelEventArgs e)
	{
		var items = (sender as ImageComboBoxEdit)?.Properties.Items
			?? (sender as RepositoryItemImageComboBox)?.Items;

		// Zero or one item needs no sorting.
		if (items is null || items.Count < 2)
		{
			return;
		}

		var list = items.Cast<ImageComboBoxItem>().ToList();

		// Null values sort first, the rest by description in the current culture ignoring case.
		var sortedList = list
			.OrderBy(i => i.Value is null ? 0 : 1)
			.ThenBy(i => i.Description, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

		// Items are rebuilt only when the order changes, so repeated openings of an already sorted
		// list leave it untouched.
		if (sortedList.SequenceEqual(list))
		{
			return;
		}

		items.BeginUpdate();
		try
		{
			items.Clear();
			items.AddRange(sortedList.ToArray());
		}
		finally
		{
			items.EndUpdate();
		}
	}
}

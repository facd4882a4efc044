/*
 * Jobs list page that switches its view model into saved-jobs mode and shows the saved-jobs title.
 */
using TellaTra.Maui.ViewModels;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Views;

public partial class SavedJobsList : JList
{
	public SavedJobsList(JobsViewModel vm) : base(vm)
	{
		InitializeComponent();
		((JobsViewModel)BindingContext).JobListMode = JobListMode.Saved;
		Title = AppResources.SavedJobsPageTitle;
    }
}

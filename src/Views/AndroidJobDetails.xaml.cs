/*
 * Passes the job details view model to the base page constructor, then loads the page's XAML
 * layout.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class AndroidJobDetails
{
	public AndroidJobDetails(JobDetailsViewModel vm)
	: base(vm)
	{
		InitializeComponent();
	}
}

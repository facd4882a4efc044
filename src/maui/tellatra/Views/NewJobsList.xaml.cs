/*
 * Passes the injected jobs view model to the base list page.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class NewJobsList : JList
{
    public NewJobsList(JobsViewModel vm) : base(vm)
    {
        InitializeComponent();
    }
}

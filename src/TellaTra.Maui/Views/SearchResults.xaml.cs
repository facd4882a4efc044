/*
 * Search results page that passes its JobsViewModel to the JList base and takes its title from the
 * search page resource string.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class SearchResults : JList
{
    public SearchResults(JobsViewModel vm) : base(vm)
    {
        InitializeComponent();

        Title = AppResources.SearchPageTitle;
    }
}

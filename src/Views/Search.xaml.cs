using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

/// <summary>
/// Search is the form of a job search; Filter shows the same form to edit a saved filter or a notification criterion.
/// </summary>
public partial class Search : BasePage
{
    public Search(SearchViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((SearchViewModel)BindingContext).OnAppearing();
    }
}

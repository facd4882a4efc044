/*
 * Search page that binds its view model and sets the search title; on each appearance it notifies
 * the view model and focuses the search box.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class AutoComplete
{
    private readonly AutoCompleteViewModel _viewModel;
    public AutoComplete(AutoCompleteViewModel vm)
    {
        InitializeComponent();
        // Kept in a field so OnAppearing can reach the view model without casting BindingContext.
        BindingContext = _viewModel = vm;
        Title = AppResources.SearchPageTitle;
    }


    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.OnAppearing();
		txtSearch.Focus();
    }
    
}

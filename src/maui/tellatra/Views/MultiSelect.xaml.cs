/*
 * Binds the injected view model, tells it when the page appears, and toggles a check item's
 * checked state on each row tap.
 */
using TellaTra.Maui.Models;
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class MultiSelect : BasePage
{
    public MultiSelect(MultiSelectViewModel vm)
    {
        InitializeComponent();
        
        BindingContext = vm;
        Title = AppResources.MultiSelectPageTitle;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        ((MultiSelectViewModel)BindingContext).OnAppearing();
    }

    private void ItemsListView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not CheckItem item)
        {
            return;
        }
        
        // toggle the selected state
        item.IsChecked = !item.IsChecked;
        
        // reset the list view
        ItemsListView.SelectedItem = null;
    }
}

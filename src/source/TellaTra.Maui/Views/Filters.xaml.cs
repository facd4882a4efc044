/*
 * Page bound to a FiltersViewModel that forwards appearance to the model, sends Android
 * long-presses on swipe views to its more command, and pauses list selection during swipes.
 */
using TellaTra.Maui.ViewModels;
using Microsoft.Maui.Handlers;
using PlatformView = Android.Views.View;

namespace TellaTra.Maui.Views;

public partial class Filters : BasePage
{
    public Filters(FiltersViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        // The mapper is static, so this hook reaches every SwipeView handler created later, not
        // only this page's.
        SwipeViewHandler.Mapper.Add("MyCustomization", (handler, view) =>
        {
            ((PlatformView)handler.PlatformView).LongClick += PlatformView_LongClick;
        });
    }

    void PlatformView_LongClick(object sender, PlatformView.LongClickEventArgs e)
    {
        ((FiltersViewModel)Shell.Current.CurrentPage.BindingContext).OnMoreCommand();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((FiltersViewModel)BindingContext).OnAppearing();
        FiltersView.SelectedItem = null;
    }

    void SwipeView_OnSwipeStarted(object sender, SwipeStartedEventArgs e)
    {
        // Keeps a swipe gesture from also selecting the row.
        FiltersView.SelectionMode = SelectionMode.None;
    }

    void SwipeView_OnSwipeEnded(object sender, SwipeEndedEventArgs e)
    {
        FiltersView.SelectionMode = SelectionMode.Single;
    }
}

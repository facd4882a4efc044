/*
 * Page that binds a supplied view model and hands each appearance of the page on to that view
 * model.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class Notifications : BasePage
{
	public Notifications()
	{
		InitializeComponent();
	}	
	
	public Notifications(NotificationsViewModel vm)
	{
		InitializeComponent();
		BindingContext= vm;
	}

    /// <summary>
    /// Needs BindingContext to hold a NotificationsViewModel, which only the view-model constructor
    /// sets.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
		((NotificationsViewModel)BindingContext).OnAppearing();
    }
}

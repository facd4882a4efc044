/*
 * Page bound to an injected NotificationGroupListViewModel, which it notifies each time it appears
 * by calling its OnAppearing.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class NotificationGroupList : BasePage
{
	public NotificationGroupList(NotificationGroupListViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();
		((NotificationGroupListViewModel)BindingContext).OnAppearing();
    }
}

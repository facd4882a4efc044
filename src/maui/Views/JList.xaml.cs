/*
 * Page that takes a jobs view model as its binding context and tells it each time the page
 * appears.
 */
using TellaTra.Maui.Models;
using TellaTra.Maui.ViewModels;
using Microsoft.Maui.Controls;

namespace TellaTra.Maui.Views
{
    public partial class JList : BasePage
    {
        public JList(JobsViewModel vm)
        {
            InitializeComponent();

            // OnAppearing casts this binding context back to JobsViewModel, so it must stay that
            // type.
            this.BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ((JobsViewModel)this.BindingContext).OnAppearing();
        }
    }
}

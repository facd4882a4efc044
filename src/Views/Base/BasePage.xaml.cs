/*
 * Content page whose grid children are exposed so derived pages can add views.
 */
using TellaTra.Maui.Controls;

namespace TellaTra.Maui.Views;

public partial class BasePage : ContentPage
{
    public IList<IView> BasePageContent => BaseContentGrid.Children;

    public BasePage()
    {
        InitializeComponent();
    }
}

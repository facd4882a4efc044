/*
 * Passes the given view model to the Search base constructor, then loads its own XAML markup.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class Filter : Search
{
    public Filter(SearchViewModel vm) : base(vm)
    {
        InitializeComponent();
    }
}

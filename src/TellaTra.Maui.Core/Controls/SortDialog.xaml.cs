/*
 * Code-behind for a XAML-defined view whose constructor only loads its markup through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using TellaTra.Maui.Utils;
namespace TellaTra.Maui.Controls;

public partial class SortDialog : ContentView
{
    public SortDialog()
    {
        InitializeComponent();
    }
}

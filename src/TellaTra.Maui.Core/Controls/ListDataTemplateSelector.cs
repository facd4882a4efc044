/*
 * Picks NativeAdTemplate for a Job whose IsAd is true, and JobTemplate for every other item,
 * non-Job items included.
 */
using TellaTra.Maui.Models;

namespace TellaTra.Maui.Controls;

public class ListDataTemplateSelector : DataTemplateSelector
{
    public DataTemplate JobTemplate { get; set; }

    public DataTemplate NativeAdTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
        item is Job { IsAd: true } ? NativeAdTemplate : JobTemplate;
}

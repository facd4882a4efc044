using CommunityToolkit.Maui.Core.Extensions;
using TellaTra.Maui.ViewModels;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Views;

/// <summary>
/// JobsList is a page with a list of jobs in all duty stations and organisations ordered by
/// date of publication. This page contains also a Toolbar item with a button to translate the jobs to the device language.
/// </summary>
public partial class JobsList : JList
{
    public JobsList(JobsViewModel vm) : base(vm)
    {
        // The cast below expects BindingContext to hold a JobsViewModel, and List mode is set on
        // it after the XAML loads.
        InitializeComponent();
        ((JobsViewModel) BindingContext).JobListMode = JobListMode.List;
        Title = AppResources.JobListPageTitle;
    }
}

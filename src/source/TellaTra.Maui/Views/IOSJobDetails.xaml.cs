/*
 * Job details page that passes its view model to JobDetails, then loads its own markup.
 */
using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

public partial class IOSJobDetails : JobDetails
{
    public IOSJobDetails(JobDetailsViewModel vm) : base(vm)
    {
        InitializeComponent();
    }
}

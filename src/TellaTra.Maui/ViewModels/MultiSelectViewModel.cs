/*
 * Lets the user pick several entries from one of five lookup lists fetched through AzureService,
 * then returns the picks to the previous Shell page. Navigation first sets Mode, SelectedList and
 * optionally GroupList. OnAppearing then calls LoadItems, which fetches the list for SelectMode
 * and checks the items found in _selectedList. OKCommand sends the checked items back, and
 * ClearCommand unchecks everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.ViewModels;

[QueryProperty(nameof(Mode), "Mode")]
[QueryProperty(nameof(SelectedList), "SelectedList")]
[QueryProperty(nameof(GroupList), "GroupList")]
public class MultiSelectViewModel : BaseViewModel
{
    private List<CheckItem> _items;
    private List<CheckItem> _selectedList;
    private List<CheckItem> _groupList;

    private readonly AzureService _azureService;

    public MultiSelectViewModel(AzureService azureService)
    {
        _azureService = azureService;
        Items = new List<CheckItem>();
        IsBusy = false;
        _groupList = null;
        _selectedList = new List<CheckItem>();
        OKCommand = new Command(OnOKCommand);
        ClearCommand = new Command(OnClearCommand);
    }

    /// <summary>
    /// Navigation values arrive URL-escaped, so each setter unescapes them first; Enum.Parse throws
    /// if the text names no MultiSelectMode member.
    /// </summary>
    public string Mode {set => SelectMode = (MultiSelectMode)Enum.Parse(typeof(MultiSelectMode), Uri.UnescapeDataString(value));}

    public string SelectedList
    {
        set => _selectedList = CustomJsonSerializer.Deserialize<List<CheckItem>>(Uri.UnescapeDataString(value));
    }

    public string GroupList
    {
        set => _groupList = CustomJsonSerializer.Deserialize<List<CheckItem>>(Uri.UnescapeDataString(value));
    }

    public MultiSelectMode SelectMode { get; set;  }

    public List<CheckItem> Items
    {
        get { return _items; }
        set { SetProperty(ref _items, value);  }
    }

    private async Task LoadItems()
    {
        try
        {
            IsBusy = true;
            var items = new List<CheckItem>();
            switch (SelectMode)
            {
                case MultiSelectMode.OrganizationType:
                    items = await _azureService.GetOrganizationTypesAsync();
                    break;

                case MultiSelectMode.Organization:
                    items = await _azureService.GetOrganizationsAsync();
                    // Organizations are narrowed to the chosen groups by GroupId. For example,
                    // group Ids 1 and 2 keep only organizations whose GroupId is 1 or 2, while a
                    // null or empty _groupList keeps them all.
                    if (_groupList != null && _groupList.Any())
                        items = items.Where(d => _groupList.Select(s => s.Id).Contains(d.GroupId)).ToList();
                    break;

                case MultiSelectMode.JobFamily:
                    items = await _azureService.GetJobFamiliesAsync();
                    break;

                case MultiSelectMode.RecruitmentType:
                    items = await _azureService.GetRecruitmentTypesAsync();
                    break;

                case MultiSelectMode.JobLevel:
                    items = await _azureService.GetJobLevelsAsync();
                    break;
            }

            IsBusy = false;
            // An item starts checked when any entry in _selectedList has the same Id.
            foreach (var item in items)
            {
                item.IsChecked = _selectedList.FirstOrDefault(d => d.Id == item.Id) != null;
            }
            Items = items;
        }
        catch
        {
            // Any failure, including one from the service calls, leaves Items as it was and only
            // shows a toast.
            await ShowToastAsync(AppResources.NetworkMessage);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Command ClearCommand { get; set; }
    public Command OKCommand { get; set; }

    private async void OnOKCommand()
    {

        if (Items == null)
        {
            await Shell.Current.GoToAsync("../");
            return;
        }
        var items = Items.Where(i => i.IsChecked).ToList();
        // When every item is checked, the selection is sent as an empty list, the same result as
        // checking nothing.
        if (items.Count == Items.Count())
            items = new List<CheckItem>();

        // The picks are paired with the mode's name and sent back as the CheckedItems query value,
        // with City set to the text null.
        var par = new KeyValuePair<string, List<CheckItem>>(SelectMode.ToString(), items);

        await Shell.Current.GoToAsync($"../?CheckedItems={SerializeObject(par)}&City=null");
    }

    private void OnClearCommand()
    {
        // Emptying _selectedList as well as the checkboxes keeps a later LoadItems from
        // re-checking the old picks.
        _selectedList = new List<CheckItem>();
        if (Items == null)
        return;
        foreach (var item in Items)
            item.IsChecked = false;
    }

    public async void OnAppearing()
    {
        // Items is reset first, so entries from an earlier load are not shown while the request
        // runs or after it fails.
        Items = new List<CheckItem>();
        await LoadItems();
    }
}

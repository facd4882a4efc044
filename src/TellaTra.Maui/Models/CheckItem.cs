/*
 * A named, grouped item read from the API's JSON. Its check state raises PropertyChanged, so a
 * bound list can redraw it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TellaTra.Maui.Models;

public class CheckItem : INotifyPropertyChanged
{
    bool _isChecked;

    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Setting the current value again raises nothing.
            if (_isChecked == value)
                return;
            _isChecked = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Left out of JSON, unlike IsChecked, which is written under its own name.
    /// </summary>
    [JsonIgnore]
    public string FormattedName => Name;

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

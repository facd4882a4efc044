/*
 * A sort choice: one field out of four and a direction.
 */
namespace TellaTra.Maui.Models;

public enum SortItem
{
    Deadline,
    PostedDate,
    Dutystation,
    Organization
}

public enum SortOrder
{
    Ascending,
    Descending
}

public class SortParams
{
    public SortItem Item { get; set; }
    public SortOrder Order { get; set; }
}

/*
 * A search's criteria (title, five check-item lists and one duty station), which can be rebuilt
 * from JSON text.
 */
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Models;

public class SearchParams
{
    public SearchParams()
    {
    }

    public SearchParams(string json)
    {
        // The serializer fills this copy through the parameterless constructor, so this
        // constructor is not re-entered. JSON text of "null" gives null, and the first copy line
        // then throws.
        var searchParams = CustomJsonSerializer.Deserialize<SearchParams>(json);
        ID = searchParams.ID;
        Name = searchParams.Name;
        Title = searchParams.Title;
        OrganizationType = searchParams.OrganizationType;
        Organization = searchParams.Organization;
        JobFamily = searchParams.JobFamily;
        RecruitmentType = searchParams.RecruitmentType;
        JobLevel = searchParams.JobLevel;
        DutyStation = searchParams.DutyStation;
    }

    public long ID { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public List<CheckItem> OrganizationType { get; set; }
    public List<CheckItem> Organization { get; set; }
    public List<CheckItem> JobFamily { get; set; }
    public List<CheckItem> RecruitmentType { get; set; }
    public List<CheckItem> JobLevel { get; set; }
    public CheckItem DutyStation { get; set; }
}

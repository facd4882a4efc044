/*
 * Five modes, numbered 0 to 4 in declared order.
 */
namespace TellaTra.Maui.Utils;

public enum MultiSelectMode
{
    OrganizationType,
    Organization,
    JobFamily,
    RecruitmentType,
    JobLevel
}

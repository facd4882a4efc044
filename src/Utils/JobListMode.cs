/*
 * Members are numbered from 1, so default(JobListMode) is 0 and matches no member.
 */
using System.Collections.Generic;

namespace TellaTra.Maui.Utils;

public enum JobListMode
{
    List = 1,
    Saved = 2,
    Search = 3,
    Criteria = 4,
    New = 5,
    Filter = 6,
    Notification = 7,
    FilterNew = 8
}

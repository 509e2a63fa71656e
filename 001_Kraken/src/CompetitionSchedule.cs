/*
 * Competition schedule with start, optional end, priority and string properties.
 */
using System.Collections.Generic;

public class CompetitionSchedule
{
    public int id;
    public int startDate;
    public int? endDate;
    public int priority;
    public Dictionary<string, string> properties;
}

/*
 * Holds one scenario's settings as plain properties, using enum types for its type, show type and
 * layout, a string ActionBar, and page and range lists that stay null until assigned.
 */
using System.Collections.Generic;

public class MbScenario
{
    public int ScenarioId { get; set; }
    public int FuncId { get; set; }
    public Enum_ScenarioType ScenarioType { get; set; }
    public Enum_ScenarioShowType ShowType { get; set; }
    public Enum_ScenarioLayout Layout { get; set; }                              //呈现形式
    public int TId { get; set; }
    public string TName { get; set; }
    public int State { get; set; }
    public string FuncName { get; set; }
    public string LinkId { get; set; }
    public int LinkType { get; set; }
    public string ActionBar { get; set; }

    public List<MbPage> PageList { get; set; }
    public List<MbRange> RangeList { get; set; }
}

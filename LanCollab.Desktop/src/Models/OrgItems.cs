/*
 * Department and position records, each with a generated GUID Id and an integer SortOrder.
 */
namespace LanCollab.Desktop.Models;

/// <summary>公司部门。</summary>
public class DepartmentItem
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

/// <summary>公司职位。</summary>
public class PositionItem
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int SortOrder { get; set; }
}

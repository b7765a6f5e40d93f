/*
 * Filters property nodes. With empty Criteria only depth-2 nodes pass; otherwise a node passes
 * when its Name or PropertyPath contains Criteria, ignoring case.
 */
namespace ElviLor.Enc.Net.UI.Models;

public class CriteriaFilter : IDataFilter<IPropertyNode>, ICriteriaFilter
{
    public bool this[IPropertyNode node] => string.IsNullOrEmpty(this.Criteria) ? node.Depth == 2 : node.Name.Contains(this.Criteria, StringComparison.CurrentCultureIgnoreCase) || node.PropertyPath.Contains(this.Criteria, StringComparison.CurrentCultureIgnoreCase);
    public string Criteria { get; set; } = string.Empty;
}

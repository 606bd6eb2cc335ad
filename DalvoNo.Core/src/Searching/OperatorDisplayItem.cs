/*
 * Pairs a SearchOperator with its label, which ToString returns for display.
 */
namespace DalvoNo.Core.Searching;
public class OperatorDisplayItem
{
	public SearchOperator Operator { get; set; }
	public string DisplayName { get; set; }

	public override string ToString() => DisplayName;
}

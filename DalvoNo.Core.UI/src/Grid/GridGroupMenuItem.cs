namespace DalvoNo.Core.UI.Grid;

/// <summary>One entry in a bound column&apos;s Sort &amp; group popup menu.</summary>
public sealed class GridGroupMenuItem {
    /// <summary>
    /// Text shown for the entry in the popup menu.
    /// </summary>
    public string Label { get; set; }
    public string Mapping { get; set; }
}

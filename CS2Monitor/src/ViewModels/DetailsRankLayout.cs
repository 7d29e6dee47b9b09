namespace CS2Monitor.ViewModels;

/// <summary>
/// Places the three rank tiles of the details page side by side, or stacked in one column when the
/// page is too narrow for three tiles to stay readable.
/// </summary>
public static class DetailsRankLayout
{
    /// <summary>Below this width of the details body the tiles are stacked.</summary>
    public const double OneColumnBelowWidth = 600;

    private const int TileCount = 3;

    public static bool IsOneColumn(double width) => width < OneColumnBelowWidth;

    public static int ColumnCount(bool oneColumn) => oneColumn ? 1 : TileCount;

    public static int RowCount(bool oneColumn) => oneColumn ? TileCount : 1;

    /// <summary>
    /// A tile keeps its order: its column in the wide layout becomes its row in the stacked one.
    /// </summary>
    public static (int Row, int Column) PositionFor(int originalColumn, bool oneColumn)
        => oneColumn ? (originalColumn, 0) : (0, originalColumn);
}

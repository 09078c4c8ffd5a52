namespace Allatra.PreviewHost;

/// <summary>
/// One tile: the page rectangle <c>[Left, Right) x [Top, Bottom)</c> in page
/// points that it covers, with edge tiles clipped to the page box.
/// </summary>
public readonly record struct PreviewTileCell(
    int Column, int Row, float Left, float Top, float Right, float Bottom);

/// <summary>
/// Partition a page box into <see cref="TileSidePx"/>-device-pixel tiles at a
/// given render scale.
/// </summary>
public static class PreviewTileGrid
{
    /// <summary>
    /// Device-pixel side of a tile.
    /// </summary>
    public const float TileSidePx = 1024f;

    /// <summary>
    /// The non-empty tiles covering a
    /// <paramref name="pageWidthPt"/> x <paramref name="pageHeightPt"/> page at
    /// render scale <paramref name="scale"/>, row-major. Every cell's
    /// <see cref="PreviewTileCell.Left"/>/<see cref="PreviewTileCell.Top"/> is
    /// its column/row index times the tile side in page points. A page no
    /// larger than one tile yields a single cell spanning the page.
    /// </summary>
    public static IReadOnlyList<PreviewTileCell> Cover(float pageWidthPt, float pageHeightPt, float scale)
    {
        if (pageWidthPt <= 0f || pageHeightPt <= 0f || scale <= 0f)
            return Array.Empty<PreviewTileCell>();
        // Tile side in page points; at scale 2 a 1024 px tile covers 512 pt.
        float side = TileSidePx / scale;
        // A small tolerance keeps a page edge lying on a tile boundary from
        // producing an extra column or row.
        int columns = (int)Math.Floor((pageWidthPt - 0.001f) / side);
        // Example at scale 2: a 1024 pt wide page gives floor(1023.999/512) = 1, so columns 0 and
        // 1, ending exactly at 1024 with no third column.
        int rows = (int)Math.Floor((pageHeightPt - 0.001f) / side);
        var cells = new List<PreviewTileCell>();
        // Inclusive bounds because columns and rows are the last index, not a count.
        for (int row = 0; row <= rows; row++)
        {
            for (int column = 0; column <= columns; column++)
            {
                float left = column * side;
                float top = row * side;
                // Edge tiles are clipped to the page, so the last column may be narrower than
                // side.
                float right = Math.Min(pageWidthPt, left + side);
                float bottom = Math.Min(pageHeightPt, top + side);
                // Cells without area have nothing to draw.
                if (right <= left || bottom <= top)
                    continue;
                cells.Add(new PreviewTileCell(column, row, left, top, right, bottom));
            }
        }
        return cells;
    }
}

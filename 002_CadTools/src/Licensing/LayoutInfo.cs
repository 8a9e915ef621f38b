/*
 * Holds what the extractor read from one layout: texts, blocks, the chosen frame, measured bounds
 * and the layout's own plot settings. Origin is the frame's lower-left corner when it has a size,
 * its insertion point when it has none, and (0, 0) with no frame.
 */
using System.Collections.Generic;

namespace Licensing;

public sealed class LayoutInfo
{
    public string Name = Resources.Strings.w();

    public bool IsModel;

    public List<TextItem> Texts = new List<TextItem>();

    public List<BlockItem> Blocks = new List<BlockItem>();

    /// <summary>
    /// Null when the layout had no blocks.
    /// </summary>
    public BlockItem Frame;

    public double BoundsW;

    public double BoundsH;

    public string OwnDevice = Resources.Strings.w();

    public string OwnMedia = Resources.Strings.w();

    public string OwnStyle = Resources.Strings.w();

    public double OwnPaperW;

    public double OwnPaperH;

    public bool OwnPaperInches;

    public (double OriginX, double OriginY) Origin
    {
        get
        {
            BlockItem frame = Frame;
            if (frame == null || !frame.HasSize)
            {
                if (frame == null)
                {
                    return (OriginX: 0.0, OriginY: 0.0);
                }
                return (OriginX: frame.InsX, OriginY: frame.InsY);
            }
            return (OriginX: frame.MinX, OriginY: frame.MinY);
        }
    }
}

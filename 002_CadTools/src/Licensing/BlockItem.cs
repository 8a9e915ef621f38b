/*
 * Records one block reference from a layout: its name, layer, insertion point and, once extents
 * are read, its lower-left corner and size, which Area uses.
 */
namespace Licensing;

public sealed class BlockItem
{
    public string Name = Resources.Strings.w();

    public string Layer = Resources.Strings.w();

    public double InsX;

    public double InsY;

    public double MinX;

    public double MinY;

    public double Width;

    public double Height;

    public bool HasSize;

    public double Area
    {
        get
        {
            if (!HasSize)
            {
                return 0.0;
            }
            return Width * Height;
        }
    }
}

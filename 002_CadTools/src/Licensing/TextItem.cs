/*
 * One text or attribute value, with its layer and transformed position.
 */
namespace Licensing;

public sealed class TextItem
{
    public string Layer = Resources.Strings.w();

    public string Content = Resources.Strings.w();

    public double X;

    public double Y;

    public bool IsAttribute;
}

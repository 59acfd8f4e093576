/*
 * Gradient directions; the upper-case names are aliases for the same two values.
 */
namespace DataModel
{
    public enum GradientOrientation
    {
        Horizontal,
        Vertical,
        HORIZONTAL = Horizontal,
        VERTICAL = Vertical
    }
}

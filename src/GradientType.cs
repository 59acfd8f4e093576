/*
 * Gradient kinds (none, linear, radial); each upper-case name aliases the matching value.
 */
namespace DataModel
{
    public enum GradientType
    {
        None,
        Linear,
        Radial,
        NONE = None,
        LINEAR = Linear,
        RADIAL = Radial
    }
}

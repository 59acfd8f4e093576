/// <summary>
/// Slide types; Vertical is the only one.
/// </summary>
public enum EnuSlideType
{
    Vertical
}

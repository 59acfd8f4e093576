/// <summary>
/// Region values, including Unspecified and Staging.
/// </summary>
public enum EnuRegion
{
    Unspecified,
    China,
    UAE,
    Staging
}

/// <summary>
/// Video types; Recorded is the only one.
/// </summary>
public enum EnuVideoType
{
    Recorded
}

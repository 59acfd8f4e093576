/// <summary>
/// Connection states: Checking or Online.
/// </summary>
public enum EnumConnectionState
{
    Checking,
    Online
}

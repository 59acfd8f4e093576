/// <summary>
/// Text input popup types; SetProxyCredentials is the only one.
/// </summary>
public enum EnuTextInputPopupType
{
    SetProxyCredentials
}

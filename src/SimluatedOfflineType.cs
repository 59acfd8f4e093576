/// <summary>
/// Chooses how being offline is simulated, from none to both failing.
/// </summary>
public enum SimluatedOfflineType
{
    None,
    ConnectionManagerFails,
    BothFail
}

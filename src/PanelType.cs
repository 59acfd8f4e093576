/// <summary>
/// Two kinds of panel: a normal one and a competition one.
/// </summary>
public enum PanelType
{
    normal,
    competition
}

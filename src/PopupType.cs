/// <summary>
/// Names four popup kinds; PopupUserPassword nests its own enum with the same name.
/// </summary>
public enum PopupType
{
    message,
    delete,
    warning,
    upload_image
}

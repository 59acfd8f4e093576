/// <summary>
/// A user entry: numeric id, username and picture URL.
/// </summary>
public class FavouriteUser
{
    public int id;
    public string username;
    public string pictureUrl;
}

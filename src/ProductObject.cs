/// <summary>
/// Holds one message's fields: ids, request text, file name, dequeue count, numeric values and
/// flags.
/// </summary>
public class ProductObject
{
    public string messageID;
    public string request;
    public string filename;
    public string additionalID;
    public int userID;
    public int dequeueCount;
    public float strength;
    public float speedQuality;
    public bool useSupports;
    public bool oldMinitoy;
}

/*
 * Pairs a pending HttpWebRequest with its purpose, design, file path and bytes.
 */
using System.Net;

public class RequestWithImage
{
    public HttpWebRequest request;
    public string purpose;
    public DesignInfo canvasInfo;
    public string completePath;
    public byte[] data;
}

/// <summary>
/// WebClient whose requests set KeepAlive to false, closing each connection after use; a non-HTTP
/// address fails the HttpWebRequest cast.
/// </summary>
internal sealed class KeepAliveWebClient : System.Net.WebClient
{
    public KeepAliveWebClient()
    {
    }

    protected override System.Net.WebRequest GetWebRequest(System.Uri address)
    {
        System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)base.GetWebRequest(address);
        httpWebRequest.KeepAlive = false;
        return httpWebRequest;
    }
}

using System;
using System.Net;

/// <summary>
/// Helper class to use web client.
/// </summary>
internal sealed class TimeoutWebClient : WebClient
{
    /// <summary>
    /// The timeout value in milliseconds.
    /// </summary>
    private int timeout = 90000;

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutWebClient"/> class.
    /// </summary>
    public TimeoutWebClient()
        : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutWebClient"/> class.
    /// </summary>
    /// <param name="timeout">The timeout value in milliseconds. A -1 value indicates no timeout.</param>
    public TimeoutWebClient(int timeout)
        : this()
    {
        this.SetTimeout(timeout);
    }

    /// <summary>
    /// Gets the value in Milliseconds.
    /// </summary>
    /// <returns>The timeout value in milliseconds.</returns>
    public int GetTimeout()
    {
        return this.timeout;
    }

    /// <summary>
    /// Sets the Time Out Value (90000 Default).
    /// </summary>
    /// <param name="timeout">The Timeout to be set.</param>
    public void SetTimeout(int timeout)
    {
        // No validation is done here. The value applies only to requests created after this call.
        this.timeout = timeout;
    }

#pragma warning disable SYSLIB0014

    /// <summary>
    /// Get Web Request.
    /// </summary>
    /// <param name="address"> The webrequest Uri.</param>
    /// <returns> Returns the web request.</returns>
    protected override WebRequest GetWebRequest(Uri address)
    {
        HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
#pragma warning restore SYSLIB0014
        // HttpWebRequest accepts -1 as an infinite timeout. Any other negative value throws here,
        // not when SetTimeout is called.
        request.Timeout = this.GetTimeout();
        // Each request opens a new connection and closes it afterwards, rather than reusing a
        // pooled one.
        request.KeepAlive = false;
        return request;
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using GalveLio;
using Xunit;

// One class, so the tests that set the process-wide WebRequest.DefaultWebProxy never run in parallel.
public class JobTests
{
    static int FreePort()
    {
        TcpListener socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    [Fact]
    public void SerialIsCreatedOnceAndReplacedBySetSerial()
    {
        Authentication auth = new Authentication();
        string product = "Test" + Guid.NewGuid().ToString("N");

        string serial = auth.Get_Serial(product);
        Assert.Matches("^[0-9]{15}$", serial);
        Assert.Equal(serial, auth.Get_Serial(product));

        string fresh = auth.Set_Serial(product);
        Assert.NotEqual(serial, fresh);
        Assert.Equal(fresh, auth.Get_Serial(product));
    }

    [Fact]
    public void DownloadTimesOutAtTheGivenTimeout()
    {
        WebRequest.DefaultWebProxy = null;
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        DateTime start = DateTime.UtcNow;

        WebException ex = Assert.Throws<WebException>(() => new CSWebClient(300).DownloadData("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"));

        Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
        Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
        silent.Stop();
    }

    [Fact]
    public void UnreachableServerGivesErrorResponse()
    {
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());

        Response resp = new Authentication().Login("user", "pass", "Test" + Guid.NewGuid().ToString("N"));

        Assert.Equal("ERROR", resp.Status);
        Assert.False(string.IsNullOrEmpty(resp.Error));
        Assert.Null(resp.Message);
    }
}

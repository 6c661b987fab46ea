/*
 * Tests Authentication's serials, timeout and error handling, and its requests to AuthStub, which
 * runs once for the class as an https proxy on a fixed port. Tests that reach a server set the
 * process-wide proxy first, and each test uses a fresh product name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using GalveLio;
using GalveLio.Stubs;
using Xunit;

// One class, so the tests that set the process-wide WebRequest.DefaultWebProxy never run in parallel.
public class JobTests
{
    /// <summary>
    /// Runs once, when the class is first used, so every test shares one stub.
    /// </summary>
    static readonly int StubPort = StartStub();

    static int StartStub()
    {
        int port = AuthStub.FreePort();
        AuthStub.Start(port);
        return port;
    }

    // Trusts the stand-in's own certificate alone.
    static Authentication ThroughStub()
    {
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == AuthStub.Certificate.GetCertHashString();
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StubPort);
        return new Authentication();
    }

    static string NewProduct()
    {
        // The ë makes every product name non-ASCII, and the Guid makes each one unique.
        return "Tëst" + Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void SerialIsCreatedOnceAndReplacedBySetSerial()
    {
        Authentication auth = new Authentication();
        string product = NewProduct();

        string serial = auth.Get_Serial(product);
        // Serials are expected to be 15 digits and stay the same for a product until Set_Serial.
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

        // The listener accepts connections but never replies, so only the 300 given to CSWebClient
        // can end the download; the proxy is cleared so the request goes straight there.
        WebException ex = Assert.Throws<WebException>(() => new CSWebClient(300).DownloadData("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"));

        Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
        Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
        silent.Stop();
    }

    [Fact]
    public void UnreachableServerGivesErrorResponse()
    {
        // Nothing listens on a just-freed port, so the request fails and must come back as an
        // ERROR response rather than an exception.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + AuthStub.FreePort());

        Response resp = new Authentication().Login("user", "pass", NewProduct());

        Assert.Equal("ERROR", resp.Status);
        Assert.False(string.IsNullOrEmpty(resp.Error));
        Assert.Null(resp.Message);
    }

    [Fact]
    public void LoginSendsTheMachineSerialAndIsRefused()
    {
        Authentication auth = ThroughStub();
        string product = NewProduct();

        Response resp = auth.Login("user", "pass", product);

        Assert.NotEqual("ERROR", resp.Status);
        // The stub echoes the serial it received, so this checks that Login sends the same serial
        // Get_Serial returns.
        Assert.Equal("REFUSED: no licence for " + product + " on serial " + auth.Get_Serial(product), resp.Message);
    }

    [Fact]
    public void UserDetailsAreKeptPerUserAndDecodedByTheirCharset()
    {
        Authentication auth = ThroughStub();
        string product = NewProduct();

        auth.SetUserDetails("zoe", "pass", product, "Zoë", "Brontë", "zoe@example.com");
        auth.SetUserDetails("jurgen", "pass", product, "Jürgen", "Müller", "jm@example.com");

        // The stub sends stored details as iso-8859-1, so the accented letters match only if the
        // client decodes by the response charset; two usernames check that details are kept per
        // user.
        Assert.Equal("Zoë Brontë <zoe@example.com>", auth.GetUserDetails("zoe", "pass", product).Message);
        Assert.Equal("Jürgen Müller <jm@example.com>", auth.GetUserDetails("jurgen", "pass", product).Message);
    }

    [Fact]
    public void UpdateSendsSerialAndTransferAndIsRefused()
    {
        Authentication auth = ThroughStub();
        string product = NewProduct();

        Response resp = auth.Update("user", "pass", 7, product);

        // The 7 passed to Update comes back as the transfer value in the refusal.
        Assert.Equal("REFUSED: no licence transfer 7 for " + product + " on serial " + auth.Get_Serial(product), resp.Message);
    }
}

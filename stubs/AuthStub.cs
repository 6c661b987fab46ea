// Stand-in for the auth server that Authentication talks to, a sign-in and licence service that can't be had here.
// It refuses every licence request (login.php, update.php) and keeps account details in memory only.
// It speaks https alone, with auth-stub.pfx, a self-signed certificate for the server's host that only a test or a user may trust.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace GalveLio.Stubs
{
    public static class AuthStub
    {
        private static readonly Dictionary<string, string> Details = new Dictionary<string, string>();

        public static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth-stub.pfx"), "");

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Auth server stand-in listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static int FreePort()
        {
            TcpListener socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        // Serves one request at a time on a background thread: reach it through a proxy set to http://127.0.0.1:port.
        public static void Start(int port)
        {
            int listenerPort = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + listenerPort + "/");
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();

            TcpListener proxy = new TcpListener(IPAddress.Loopback, port);
            proxy.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = proxy.AcceptTcpClient();
                    new Thread(() => { try { Tunnel(client, listenerPort); } catch (Exception) { client.Close(); } }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // Takes the proxy's CONNECT of an https request, ends its TLS and hands what is inside on to the listener; plain http is shut out.
        private static void Tunnel(TcpClient client, int listenerPort)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            if (!reader.ReadLine().StartsWith("CONNECT "))
            {
                client.Close();
                return;
            }
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
            stream.Write(established, 0, established.Length);

            SslStream tls = new SslStream(stream);
            tls.AuthenticateAsServer(Certificate);
            NetworkStream inner = new TcpClient("127.0.0.1", listenerPort).GetStream();
            inner.CopyToAsync(tls);
            tls.CopyTo(inner);
        }

        private static void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string user = query["product"] + "/" + query["username"];
            string text;
            Encoding encoding = Encoding.UTF8;
            context.Response.ContentType = "text/plain";

            switch (context.Request.Url.AbsolutePath)
            {
                case "/auth/login.php":
                    text = "REFUSED: no licence for " + query["product"] + " on serial " + query["serial"];
                    break;
                case "/auth/update.php":
                    text = "REFUSED: no licence transfer " + query["transfer"] + " for " + query["product"] + " on serial " + query["serial"];
                    break;
                case "/auth/update_user_details.php":
                    Details[user] = query["firstname"] + " " + query["lastname"] + " <" + query["email"] + ">";
                    text = "OK: details saved for " + query["username"];
                    break;
                case "/auth/check_user_details.php":
                    if (!Details.TryGetValue(user, out text))
                        text = "No details for " + query["username"];
                    encoding = Encoding.GetEncoding("iso-8859-1");
                    context.Response.ContentType = "text/plain; charset=iso-8859-1";
                    break;
                default:
                    context.Response.StatusCode = 404;
                    text = "Not found";
                    break;
            }

            byte[] body = encoding.GetBytes(text);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}

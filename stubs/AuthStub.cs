// Stand-in for the auth server that Authentication talks to, a sign-in and licence service that can't be had here.
// It refuses every licence request (login.php, update.php) and keeps account details in memory only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace GalveLio.Stubs
{
    public static class AuthStub
    {
        private static readonly Dictionary<string, string> Details = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Auth server stand-in listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves one request at a time on a background thread: reach it through a proxy set to http://127.0.0.1:port.
        public static void Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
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

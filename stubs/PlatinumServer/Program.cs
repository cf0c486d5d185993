// Stand-in for the Platinum web service (outside server, not available here):
// prints each message posted with the right api key and answers 200; a wrong key gets 401.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace PlatinumServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PlatinumServer.exe PORT APIKEY");
                return;
            }
            Serve(int.Parse(args[0]), args[1], Console.WriteLine);
        }

        /// <summary>
        /// serves on every host name of the port, so that it can also stand as a proxy; reports a line per message
        /// </summary>
        public static void Serve(int port, string apiKey, Action<string> report)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            report("Platinum stand-in listening on port " + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                string message = string.Join(" ", body.Split('&').Select(WebUtility.UrlDecode));
                bool accepted = context.Request.Headers["apikey"] == apiKey;
                report(accepted ? message : "refused, wrong api key: " + message);
                context.Response.StatusCode = accepted ? 200 : 401;
                context.Response.Close();
            }
        }
    }
}

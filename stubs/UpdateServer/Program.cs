// Stand-in for the outside update server that setting.version and setting.donation.register
// call (point /Settings/Version/UpdateServer at it). It listens on 127.0.0.1 only. The version
// check (version.php, and ralrevik/linux/version.xml, which the caller follows with "&current=...")
// answers <version><available>V</available></version>
// with the version given at start. The donation/licence call (register_donation.php) is always
// refused with 403 and no licence, so the licence state never changes.
//
//   UpdateServer <port> <available-version>
using System;
using System.Net;
using System.Security;
using System.Text;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpdateServer <port> <available-version>");
                return 2;
            }
            string version = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Update server stand-in on http://127.0.0.1:" + args[0] + "/ offering " + version);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);

                string body;
                if (path.EndsWith("/version.php") || path.Contains("/version.xml"))
                {
                    context.Response.ContentType = "text/xml";
                    body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<version><available>" + SecurityElement.Escape(version) + "</available></version>\n";
                }
                else if (path.EndsWith("/register_donation.php"))
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    body = "{\"license\":null,\"error\":\"refused\"}\n";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = "";
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}

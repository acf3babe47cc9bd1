// Stand-in for the EZ Share Wi-Fi SD card: an HTTP server on loopback, reached as the proxy
// that http_proxy names, that answers for http://ezshare.card/ alone. It lists a folder of this
// machine (the card's A:) in the card's listing page and serves its files.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class EzShareCard : IDisposable
    {
        readonly TcpListener listener;
        public string Folder { get; }

        public EzShareCard(string folder, int port)
        {
            Folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    try { Answer(stream); }
                    catch (Exception) { }
                }
            }
        }

        void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] requestLine = reader.ReadLine().Split(' ');
            while (reader.ReadLine() is string header && header != "") { }

            var uri = new Uri(requestLine[1]);
            string query = WebUtility.UrlDecode(uri.Query.TrimStart('?'));
            string value = query.Substring(query.IndexOf('=') + 1);
            string path = Path.Combine(Folder, value.Replace("A:", "").Replace('\\', '/').Trim('/'));
            if (uri.Host != "ezshare.card")
                Send(stream, "502 Bad Gateway", "text/plain", Encoding.ASCII.GetBytes("Only the card is here."));
            else if (uri.AbsolutePath == "/dir" && Directory.Exists(path))
                Send(stream, "200 OK", "text/html", Encoding.UTF8.GetBytes(Listing(value, path)));
            else if (uri.AbsolutePath == "/download" && File.Exists(path))
                Send(stream, "200 OK", "application/octet-stream", File.ReadAllBytes(path));
            else
                Send(stream, "404 Not Found", "text/plain", Array.Empty<byte>());
        }

        /// <summary>The card's page: one line a entry, with its date, &lt;DIR&gt; or size, and a link.</summary>
        static string Listing(string dir, string path)
        {
            string cardDir = dir.Replace('/', '\\').TrimEnd('\\');
            var page = new StringBuilder("<html><head><title>ez Share</title></head><body><h1>Directory Index</h1><pre>\n");
            foreach (string entry in Directory.GetFileSystemEntries(path).OrderBy(e => e, StringComparer.Ordinal))
            {
                DateTime d = File.GetLastWriteTime(entry);
                string name = Path.GetFileName(entry);
                string link = Uri.EscapeDataString(cardDir + "\\" + name).Replace("%3A", ":");
                page.Append($"{d.Year}-{d.Month,2}-{d.Day,2}   {d.Hour,2}:{d.Minute,2}:{d.Second,2}");
                page.Append(Directory.Exists(entry)
                    ? $"         &lt;DIR&gt;   <a href=\"dir?dir={link}\">{name}</a>\n"
                    : $"     {new FileInfo(entry).Length,10}   <a href=\"http://ezshare.card/download?file={link}\">{name}</a>\n");
            }
            return page.Append("</pre></body></html>").ToString();
        }

        static void Send(NetworkStream stream, string status, string type, byte[] body)
        {
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(body);
        }

        public void Dispose() => listener.Stop();
    }
}

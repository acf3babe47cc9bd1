// Stand-in for the back-end's form service (svCad.svc): a SOAP 1.1 endpoint on loopback, as
// BasicHttpBinding speaks it, for InvokeRemoteCode (bytes) and InvokeRemoteCode_Model2 (text).
// It runs no remote code: each reply is JSON computed from the request it received, header
// included. A request that carries a photo has the photo stored under the service's folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class FormService : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Service = "http://tempuri.org/";

        readonly HttpListener listener = new HttpListener();
        public string Folder { get; }

        /// <summary>Serves at url (the folder it names) and stores photos under folder.</summary>
        public FormService(string url, string folder)
        {
            Folder = folder;
            var uri = new Uri(url);
            listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, uri.AbsolutePath.LastIndexOf('/') + 1));
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        void Answer(HttpListenerContext context)
        {
            XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
            string operation = call.Name.LocalName;
            string argument = call.Elements().First().Value;
            string json = operation == "InvokeRemoteCode" ? Encoding.UTF8.GetString(Convert.FromBase64String(argument)) : argument;
            byte[] reply = Encoding.UTF8.GetBytes(Reply(operation, JObject.Parse(json)).ToString());

            var envelope = new XElement(Soap + "Envelope",
                new XElement(Soap + "Body",
                    new XElement(Service + (operation + "Response"),
                        new XElement(Service + (operation + "Result"), Convert.ToBase64String(reply)))));
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body);
        }

        JObject Reply(string operation, JObject request)
        {
            var reply = new JObject { ["error"] = false, ["operation"] = operation, ["request"] = request };
            if (request["photo"] is JObject photo)
            {
                JToken header = request["header"];
                string folder = Path.Combine(Folder, (string)header["formcontract"], (string)header["formnumber"]);
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, Path.GetFileName((string)photo["filename"]));
                File.WriteAllBytes(path, Convert.FromBase64String((string)photo["bytes"]));
                File.SetLastWriteTimeUtc(path, (DateTime)photo["datetakenutc"]);
                photo.Remove("bytes");
                reply["stored"] = path;
            }
            return reply;
        }

        public void Dispose() => listener.Close();
    }
}

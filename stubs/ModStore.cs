// Stand-in for the mod store (Thunderstore) that the plug-in's store whitelist asks: a small HTTP
// server on 127.0.0.1 at a free port. It answers the two requests the plug-in makes from a JSON file
// of packages (an array of package objects), read on every request:
//   GET /api/v1/package/?search=NAME   {"next":null,"previous":null,"results":[packages whose name,
//                                      with '_' read as ' ', contains NAME, ignoring case]}
//   GET /api/v1/package/UUID/          the package whose uuid4 is UUID, or 404
// Requests lists the path and query of every request it has had.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ModStoreStandIn
{
    public sealed class ModStore : IDisposable
    {
        private const string PackagePath = "/api/v1/package/";
        private readonly HttpListener listener = new HttpListener();
        private readonly string packagesFile;
        private readonly List<string> requests = new List<string>();

        public ModStore(string packagesFile)
        {
            this.packagesFile = packagesFile;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        public List<string> Requests
        {
            get { lock (requests) return requests.ToList(); }
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Uri url = context.Request.Url;
            lock (requests)
                requests.Add(url.PathAndQuery);
            JArray packages = JArray.Parse(File.ReadAllText(packagesFile));
            string search = context.Request.QueryString["search"];
            JToken body = null;
            if (url.AbsolutePath == PackagePath && search != null)
                body = new JObject
                {
                    ["next"] = null,
                    ["previous"] = null,
                    ["results"] = new JArray(packages.Where(p => ((string)p["name"]).Replace('_', ' ')
                        .IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                };
            else if (url.AbsolutePath.StartsWith(PackagePath))
                body = packages.FirstOrDefault(p => PackagePath + p["uuid4"] + "/" == url.AbsolutePath);

            byte[] bytes = Encoding.UTF8.GetBytes(body?.ToString() ?? "{\"detail\":\"Not found.\"}");
            context.Response.StatusCode = body == null ? 404 : 200;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

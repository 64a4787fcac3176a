using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace SpiderTable
{
    /// <summary>
    /// Serves the table editor page on localhost and carries the page's requests into Rhino:
    /// picking the insertion point, and drawing or redrawing a table. Everything that touches the
    /// document runs on Rhino's UI thread while the request's thread waits for it.
    /// </summary>
    public class TableWebServer
    {
        private HttpListener _listener;

        /// <summary>
        /// The pending edit is kept as the page's whole JSON answer, so it is replaced in one piece.
        /// </summary>
        private string _pendingEdit = "null";

        /// <summary>
        /// "http://localhost:port", with no trailing slash.
        /// </summary>
        public string Url { get; private set; }

        public string VersionParam => "?v=" + typeof(TableWebServer).Assembly.GetName().Version;

        public void Start()
        {
            // Port 0 asks the system for a port that is free at this moment.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://localhost:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Close();
        }

        /// <summary>
        /// jsonPayload and originPayload are JSON texts already ("null" where missing), so they are
        /// handed to the page as they are.
        /// </summary>
        public void SetPendingEdit(string groupName, string jsonPayload, string originPayload)
        {
            _pendingEdit = $"{{\"group\":{JsonConvert.ToString(groupName)},\"json\":{jsonPayload},\"origin\":{originPayload}}}";
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                // A pick waits for the user, so each request gets its own thread.
                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string answer;
            string contentType = "application/json";
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (path == "/pick")
                {
                    answer = Pick();
                }
                else if (path == "/draw")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        answer = Draw(JObject.Parse(reader.ReadToEnd()));
                    }
                }
                else if (path == "/edit")
                {
                    answer = _pendingEdit;
                }
                else
                {
                    answer = Page();
                    contentType = "text/html";
                }
            }
            catch (Exception ex)
            {
                answer = new JObject { ["ok"] = false, ["error"] = ex.Message }.ToString();
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Page()
        {
            using (var stream = typeof(TableWebServer).Assembly.GetManifestResourceStream("SpiderTable.TableEditor.html"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs SpiderTablePickPoint in Rhino and answers with the point it keeps.
        /// </summary>
        private static string Pick()
        {
            OnUiThread(() => RhinoApp.RunScript("SpiderTablePickPoint", false));
            if (!SpiderTablePickPoint.LastSuccess)
            {
                return "{\"ok\":false,\"error\":\"Point pick cancelled.\"}";
            }

            var p = SpiderTablePickPoint.LastPoint;
            return new JObject { ["ok"] = true, ["point"] = new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z } }.ToString();
        }

        /// <summary>
        /// Lays out and draws the request's table JSON at its origin. With a group name, the table
        /// of that name is removed first and the new one is drawn under the same name.
        /// </summary>
        private static string Draw(JObject request)
        {
            var json = (string)request["json"];
            var o = request["origin"];
            var origin = new Point3d((double)o["x"], (double)o["y"], (double)o["z"]);
            var groupName = (string)request["group"];

            var drawn = OnUiThread(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                var table = TableParser.ParseFromJson(json);
                table.ComputeLayout(TableParser.GetRenderHeaders(json));
                table.DebugPrint();
                if (groupName != null)
                {
                    // Rhino keeps group names unique, so the old group goes with its objects.
                    var oldIds = doc.Objects
                        .Where(obj => obj.Attributes.GetUserString("SpiderTable_GroupName") == groupName)
                        .Select(obj => obj.Id)
                        .ToList();
                    foreach (var id in oldIds) doc.Objects.Delete(id, true);
                    doc.Groups.Delete(doc.Groups.Find(groupName));
                }
                return table.Draw(doc, origin, json, groupName);
            });
            return new JObject { ["ok"] = true, ["group"] = drawn }.ToString();
        }

        private static T OnUiThread<T>(Func<T> action)
        {
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        result = action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.Wait();
            }
            if (error != null) throw error;
            return result;
        }
    }
}

/*
 * Two Rhino commands connect Rhino with a browser-based table interface. SpiderTableAdd gets the
 * web server owned by the loaded plugin instance and opens its address with the system's default
 * handler. It reports failure if the plugin or server is missing or the launch throws.
 * SpiderTablePickPoint asks the user for a point and keeps the outcome in static properties, so it
 * can still be read after the command returns.
 */
using System;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;

namespace SpiderTable
{
    /// <summary>
    /// Command to interact with the Spider Table plugin
    /// </summary>
    public class SpiderTableAdd : Command
    {
        public SpiderTableAdd()
        {
            // The constructor stores the instance Rhino creates, so the static Instance stays null
            // until the command has been constructed.
            Instance = this;
        }

        public static SpiderTableAdd Instance { get; private set; }

        public override string EnglishName => "SpiderTableAdd";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // The null-conditional covers both a missing plugin instance and a plugin whose
                // server was never created; either case gives the error below.
                var server = SpiderTablePlugin.Instance?.WebServer;
                if (server == null)
                {
                    RhinoApp.WriteLine("Error: Web server is not running.");
                    return Result.Failure;
                }

                var targetUrl = server.Url + server.VersionParam;

                RhinoApp.WriteLine("Opening Spider Table web interface...");

                // UseShellExecute lets the operating system open the URL with its registered
                // handler instead of treating it as an executable path.
                var psi = new ProcessStartInfo
                {
                    FileName = targetUrl,
                    UseShellExecute = true
                };
                Process.Start(psi);

                RhinoApp.WriteLine("SpiderTable Web interface opened at {0}", targetUrl);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error opening browser: {0}", ex.Message);
                return Result.Failure;
            }
        }
    }

    /// <summary>
    /// Helper command used by the web UI to pick a point inside Rhino and return its coordinates.
    /// </summary>
    public class SpiderTablePickPoint : Command
    {
        public SpiderTablePickPoint()
        {
            Instance = this;
        }

        public static SpiderTablePickPoint Instance { get; private set; }

        public override string EnglishName => "SpiderTablePickPoint";

        public static bool LastSuccess { get; set; }
        public static Rhino.Geometry.Point3d LastPoint { get; set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick table insertion point");
            gp.Get();

            // A cancel or any other non-success result clears LastSuccess but leaves LastPoint
            // holding the previous pick, so readers must check LastSuccess first.
            if (gp.CommandResult() != Result.Success)
            {
                LastSuccess = false;
                return Result.Cancel;
            }

            LastPoint = gp.Point();
            LastSuccess = true;
            return Result.Success;
        }
    }
}

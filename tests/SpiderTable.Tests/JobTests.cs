/*
 * End-to-end tests that drive the plug-in's commands and its local web page the way a user would.
 * Each test starts a Host, types commands into it, and waits for each command's result line before
 * checking anything. The page URL from OpenPage is the handle for the HTTP calls Pick and Draw,
 * and List reads the document back as one text line per object. The last test instead loads the
 * plug-in in this process and runs SpiderTableEdit with its console redirected.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace SpiderTable.Tests
{
    /// <summary>
    /// The plug-in's jobs, run in the stand-in host the way a user runs them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// With renderHeaders on, the header row and the three cells over two columns give the 3 x
        /// 2 grid reported below. The empty middle cell draws no text.
        /// </summary>
        private const string TableJson =
            "{\"properties\":{\"renderHeaders\":true},\"header\":{\"0\":{\"text\":\"A\"},\"1\":{\"text\":\"B\"}}," +
            "\"content\":[{\"text\":\"x\"},{\"text\":\"\"},{\"text\":\"y\"}]}";

        [Fact]
        public void LoadedPlugInServesThePageThatSpiderTableAddOpens()
        {
            using (var host = new Host())
            {
                var url = host.OpenPage();
                host.WaitFor("SpiderTableAdd: Success");

                // The page is served on localhost on any port, and the query carries the version.
                Assert.Matches(@"^http://localhost:\d+\?v=1\.0\.0\.0$", url);
                // The first page the host opened must be the same URL the command reported.
                Assert.Equal(url, host.Opened(1));
                Assert.Contains("<textarea", Host.Get(url));

                // Exit must end the process with code 0 within 20 seconds.
                host.Type("Exit");
                Assert.True(host.Process.WaitForExit(20000));
                Assert.Equal(0, host.Process.ExitCode);
            }
        }

        [Fact]
        public void SpiderTablePickPointKeepsTypedPointAndEmptyLineCancels()
        {
            using (var host = new Host())
            {
                host.Type("SpiderTablePickPoint");
                // The typed point is taken as the pick, so the command succeeds without any click.
                host.Type("1,2,3");
                host.WaitFor("SpiderTablePickPoint: Success");
                host.Type("SpiderTablePickPoint");
                host.Type("");
                host.WaitFor("SpiderTablePickPoint: Cancel");

                var url = host.OpenPage();
                // Through the page, a typed point comes back as x/y/z, and an empty reply reports
                // ok false.
                Assert.Equal(new JObject { ["x"] = 10.0, ["y"] = 20.0, ["z"] = 0.0 }, host.Pick(url, "10,20,0")["point"]);
                Assert.False((bool)host.Pick(url, "")["ok"]);
            }
        }

        [Fact]
        public void InsertDrawsTaggedTableInOneGroupAndBadJsonDrawsNothing()
        {
            using (var host = new Host())
            {
                var url = host.OpenPage();
                var origin = host.Pick(url, "5,5,0")["point"];
                var group = (string)Host.Draw(url, TableJson, origin)["group"];
                // Waiting for the grid line makes sure drawing has finished before the document is
                // listed.
                host.WaitFor("Grid: 3 rows x 2 cols");

                Assert.Matches("^Table_[A-Za-z0-9]{8}$", group);
                var objects = host.List();
                // Every listed object must carry the group name both as its group and as a user
                // string.
                Assert.Equal(6, objects.Count(o => o.Contains(" curve ")));
                Assert.Equal(new[] { "A", "B", "x", "y" }, objects.Where(o => o.Contains(" text ")).Select(o => o.Split('"')[1]));
                Assert.All(objects, o => Assert.Contains($"groups: {group} user strings: SpiderTable_GroupName={group}", o));
                // Only the first object stores the source JSON and the origin, which is what
                // SpiderTableEdit reads back later.
                Assert.Contains("SpiderTable_Json=" + TableJson + "; SpiderTable_Origin=5,5,0", objects[0]);
                Assert.Single(objects, o => o.Contains("SpiderTable_Json"));

                // Truncated JSON must come back with an error message and leave the object count
                // unchanged.
                var error = Host.Draw(url, "{\"header\":", origin);
                Assert.False((bool)error["ok"]);
                Assert.NotEmpty((string)error["error"]);
                Assert.Equal(objects.Length, host.List().Length);
            }
        }

        [Fact]
        public void SpiderTableEditOpensStoredTableAndUpdateRedrawsItInPlace()
        {
            using (var host = new Host())
            {
                var url = host.OpenPage();
                var group = (string)Host.Draw(url, TableJson, host.Pick(url, "5,5,0")["point"])["group"];
                var old = host.List();

                host.Type("SpiderTableEdit");
                // The first space-separated token of a List line is the object's id, which the
                // command accepts as typed input.
                host.Type(old.Last(o => o.Contains(" curve ")).Split(' ')[0]);
                host.WaitFor("SpiderTableEdit: Success");
                // Edit opens a second page on the same query, with the #edit fragment, and the
                // /edit endpoint returns the stored table.
                Assert.Equal(Host.Root(url) + "/" + url.Substring(url.IndexOf('?')) + "#edit", host.Opened(2));
                var pending = JObject.Parse(Host.Get(Host.Root(url) + "/edit"));
                Assert.Equal(group, (string)pending["group"]);
                Assert.Equal(JObject.Parse(TableJson), pending["json"]);

                // Passing the existing group redraws the table in place. The object count and
                // group stay the same, but every id is new.
                var updated = Host.Draw(url, TableJson.Replace("\"y\"", "\"z\""), pending["origin"], group);
                Assert.Equal(group, (string)updated["group"]);
                var objects = host.List();
                Assert.Equal(old.Length, objects.Length);
                Assert.DoesNotContain(objects, o => old.Any(p => p.Split(' ')[0] == o.Split(' ')[0]));
                Assert.Contains(objects, o => o.Contains(" text \"z\""));
                Assert.All(objects, o => Assert.Contains("groups: " + group + " ", o));
                Assert.Contains("SpiderTable_Origin=5,5,0", objects[0]);

                host.Type("SpiderTableEdit");
                // Without a selection, the command prints its message and ends with Cancel.
                host.Type("");
                host.WaitFor("No object selected.");
                host.WaitFor("SpiderTableEdit: Cancel");
            }
        }

        [Fact]
        public void SpiderTableEditRefusesObjectInNoTable()
        {
            var plugIn = new SpiderTablePlugin();
            string message = null;
            plugIn.Load(ref message);
            var edit = new SpiderTableEdit();
            // A plain rectangle curve carries no table user strings.
            var id = RhinoDoc.ActiveDoc.Objects.AddCurve(new Rectangle3d(Plane.WorldXY, 1, 1).ToNurbsCurve());
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            // Its id on standard input answers the command's object prompt.
            Console.SetIn(new StringReader(id + "\n"));
            try
            {
                Assert.Equal(Result.Failure, Command.Find("SpiderTableEdit").Run(RhinoDoc.ActiveDoc));
                Assert.Contains("Selected object is not part of a table.", output.ToString());
            }
            finally
            {
                // Shutdown and restoring Console.Out run even when an assertion fails, so later
                // tests see the real console.
                plugIn.Shutdown();
                Console.SetOut(previous);
            }
        }
    }
}

// Stand-in for Rhino, not the real program: a console that does Rhino's part for a plug-in. It
// loads the plug-in assembly it is given, holds the document, runs typed commands, and runs the
// calls that the plug-in queues for Rhino's UI thread between typed lines.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: RhinoHost <plug-in assembly path>");
                return 2;
            }

            // Loaded as Rhino does: the one PlugIn subclass is created and loaded, then each command.
            var types = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
            string errorMessage = null;
            var loaded = false;
            try
            {
                loaded = plugIn.Load(ref errorMessage) == LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            if (!loaded)
            {
                Console.WriteLine("Plug-in failed to load: {0}", errorMessage);
                return 1;
            }
            var commands = types.Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
                .Select(t => (Command)Activator.CreateInstance(t))
                .ToList();
            Console.WriteLine("Plug-in loaded. Commands: {0}, List, Exit", string.Join(", ", commands.Select(c => c.EnglishName)));

            // A reader thread takes the typed lines, so the main loop can also run queued UI calls
            // while the user has typed nothing.
            var lines = new BlockingCollection<string>();
            RhinoApp.TypedLines = lines;
            new Thread(() =>
            {
                string typed;
                while ((typed = Console.ReadLine()) != null) lines.Add(typed);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                while (RhinoApp.UiCalls.TryTake(out var call)) call();
                if (!lines.TryTake(out var line, 50)) continue;
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
                if (line.Equals("List", StringComparison.OrdinalIgnoreCase))
                {
                    List(RhinoDoc.ActiveDoc);
                    continue;
                }
                var command = Command.Find(line);
                if (command == null)
                {
                    Console.WriteLine("Unknown command: {0}", line);
                    continue;
                }
                Console.WriteLine("{0}: {1}", command.EnglishName, command.Run(RhinoDoc.ActiveDoc));
            }

            plugIn.Shutdown();
            return 0;
        }

        /// <summary>
        /// One line an object: its id, its geometry, its groups and its user strings.
        /// </summary>
        private static void List(RhinoDoc doc)
        {
            Console.WriteLine("{0} objects", doc.Objects.Count());
            foreach (var obj in doc.Objects)
            {
                string geometry = obj.Geometry switch
                {
                    NurbsCurve curve => "curve " + string.Join(" ", curve.Points.Select(p => "(" + p + ")")),
                    TextEntity text => $"text \"{text.Text}\" at ({text.Plane.Origin}) height {text.TextHeight} {text.Justification}",
                    _ => obj.Geometry.GetType().Name
                };
                var groups = obj.Attributes.Groups.Select(doc.Groups.NameOf);
                var userStrings = obj.Attributes.UserStrings.Select(kv => kv.Key + "=" + kv.Value.Replace("\r", "").Replace("\n", "\\n"));
                Console.WriteLine("{0} {1} groups: {2} user strings: {3}", obj.Id, geometry, string.Join(", ", groups), string.Join("; ", userStrings));
            }
        }
    }
}

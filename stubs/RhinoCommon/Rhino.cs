// Stand-in for Rhino (RhinoCommon), not the real program: the application, the document and the
// plug-in and command base classes, with only the members that the plug-in calls. The host in
// stubs/RhinoHost does the rest of Rhino's part.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Rhino.Commands;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// Calls queued by InvokeOnUiThread; the host runs them on its main loop.
        /// </summary>
        internal static readonly BlockingCollection<Action> UiCalls = new BlockingCollection<Action>();

        /// <summary>
        /// Lines typed into the host, filled by its reader. Without a host, lines come straight
        /// from the console.
        /// </summary>
        internal static BlockingCollection<string> TypedLines;

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void WriteLine(string format, object arg)
        {
            Console.WriteLine(format, arg);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            UiCalls.Add(() => method.DynamicInvoke(args));
        }

        /// <summary>
        /// Runs a known command by its name on the active document. Returns false for an unknown
        /// name.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var command = Command.Find(script.Trim());
            if (command == null) return false;
            command.Run(RhinoDoc.ActiveDoc);
            return true;
        }

        /// <summary>
        /// The next typed line, or null at the end of the input.
        /// </summary>
        internal static string ReadTypedLine()
        {
            if (TypedLines == null) return Console.ReadLine();
            return TypedLines.TryTake(out var line, Timeout.Infinite) ? line : null;
        }
    }

    public class RhinoDoc
    {
        private RhinoDoc()
        {
            Objects = new ObjectTable();
            Groups = new GroupTable(Objects);
        }

        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public ObjectTable Objects { get; }
        public GroupTable Groups { get; }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        protected virtual void OnShutdown()
        {
        }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Failure
    }

    public enum RunMode
    {
        Interactive
    }

    /// <summary>
    /// A command registers itself by its EnglishName when it is created, as Rhino's commands do.
    /// </summary>
    public abstract class Command
    {
        private static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        protected Command()
        {
            Registered[EnglishName] = this;
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static Command Find(string name) => Registered.TryGetValue(name, out var command) ? command : null;

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

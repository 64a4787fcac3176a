using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The host is given a shell-script xdg-open, so the tests run on Linux.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace SpiderTable.Tests
{
    /// <summary>
    /// The stand-in Rhino host started as the README starts it, with the plug-in loaded. An
    /// xdg-open of the test's own, first on PATH, records the URLs that the plug-in opens.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Process _process;
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly string _openedFile;

        public Host()
        {
            var bin = Directory.CreateTempSubdirectory().FullName;
            _openedFile = Path.Combine(bin, "opened");
            var xdgOpen = Path.Combine(bin, "xdg-open");
            File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" >> '{_openedFile}'\n");
            File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"));
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SpiderTable.dll"));
            psi.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            _process = Process.Start(psi);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public Process Process => _process;

        /// <summary>
        /// The count-th URL handed to xdg-open, once the browser start has written it.
        /// </summary>
        public string Opened(int count)
        {
            for (int tries = 0; tries < 200; tries++)
            {
                var lines = File.Exists(_openedFile) ? File.ReadAllLines(_openedFile) : new string[0];
                if (lines.Length >= count) return lines[count - 1];
                Thread.Sleep(50);
            }
            throw new TimeoutException("No browser was opened.");
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Skips the host's output up to the first line that holds the text, and returns it.
        /// </summary>
        public string WaitFor(string text)
        {
            while (_output.TryTake(out var line, 20000))
            {
                if (line.Contains(text)) return line;
            }
            throw new TimeoutException("The host did not print: " + text);
        }

        /// <summary>
        /// Runs SpiderTableAdd and returns the URL it opened.
        /// </summary>
        public string OpenPage()
        {
            Type("SpiderTableAdd");
            return WaitFor("opened at ").Split(" at ")[1];
        }

        /// <summary>
        /// The object lines that `List` prints.
        /// </summary>
        public string[] List()
        {
            Type("List");
            int count = int.Parse(WaitFor(" objects").Split(' ')[0]);
            return Enumerable.Range(0, count).Select(i => WaitFor("")).ToArray();
        }

        /// <summary>
        /// The page's pick: the host is asked for a point, and this line is typed at its prompt.
        /// </summary>
        public JObject Pick(string url, string typed)
        {
            var answer = Http.PostAsync(Root(url) + "/pick", new StringContent("{}"));
            WaitFor("Pick table insertion point");
            Type(typed);
            return JObject.Parse(answer.Result.Content.ReadAsStringAsync().Result);
        }

        public static JObject Draw(string url, string json, JToken origin, string group = null)
        {
            var body = new JObject { ["json"] = json, ["origin"] = origin, ["group"] = group };
            var answer = Http.PostAsync(Root(url) + "/draw", new StringContent(body.ToString(), Encoding.UTF8)).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        public static string Get(string url) => Http.GetStringAsync(url).Result;

        public static string Root(string url) => url.Substring(0, url.IndexOf('?'));

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}

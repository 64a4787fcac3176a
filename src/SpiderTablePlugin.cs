/*
 * Plugin entry point that owns the table web server, together with plain data classes for table
 * cells and styling. Loading creates and starts the server, which is exposed through the static
 * Instance that the commands read; shutdown stops it if it exists.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Input.Custom;

namespace SpiderTable
{
    /// <summary>
    /// Main plugin class for Spider Table
    /// </summary>
    public class SpiderTablePlugin : PlugIn
    {
        public SpiderTablePlugin()
        {
            // Instance is set at construction, but WebServer stays null until OnLoad runs.
            Instance = this;
        }

        public static SpiderTablePlugin Instance { get; private set; }
        public TableWebServer WebServer => _webServer;

        private TableWebServer _webServer;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            _webServer = new TableWebServer();
            _webServer.Start();
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            // The null-conditional stop handles a shutdown in which OnLoad never created the
            // server.
            _webServer?.Stop();
            base.OnShutdown();
        }
    }

    /// <summary>
    /// Represents a table cell with formatting properties
    /// </summary>
    public class Cell
    {
        public int Rowspan { get; set; }
        public int Colspan { get; set; }
        public string Text { get; set; }
        public bool Bold { get; set; }
        public string Font { get; set; }
        public double Size { get; set; }
        public int Alignment { get; set; }
        public int Justification { get; set; }
        public double? Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Optional parameters give a default cell; Height is not a parameter and starts at 0.
        /// </summary>
        public Cell(
            int rowspan = 1,
            int colspan = 1,
            string text = "",
            bool bold = false,
            string font = "Arial",
            double size = 10,
            int alignment = 0,
            int justification = 0,
            double? width = null)
        {
            // Spans are clamped to at least 1, so 0 or -3 becomes 1; null text and a null font
            // fall back to an empty string and Arial.
            Rowspan = Math.Max(1, rowspan);
            Colspan = Math.Max(1, colspan);
            Text = text ?? "";
            Bold = bold;
            Font = font ?? "Arial";
            Size = size;
            Alignment = alignment;
            Justification = justification;
            Width = width;
            Height = 0;
        }
    }

    /// <summary>
    /// Table properties for styling
    /// </summary>
    public class TableProperties
    {
        public double Padding { get; set; } = 4;
    }
}

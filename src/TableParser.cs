/*
 * Turns table JSON into a Table. "properties" supplies the padding, "header" is an object whose
 * keys stay strings, and "content" is an array of cell objects in placement order. Each cell
 * passes through ParseCell, which fills defaults and clamps spans. GetRenderHeaders reads the
 * renderHeaders flag in a separate parse.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SpiderTable
{
    public class TableParser
    {
        /// <summary>
        /// A null input, which includes content entries that are not JSON objects, gives a default
        /// 1x1 cell. A "colspawn" key is used only when "colspan" is absent, and spans below 1
        /// become 1. Missing fields default to empty text, not bold, Arial, size 10, and 0 for
        /// alignment and justification, which drawing treats as centred.
        /// </summary>
        private static Cell ParseCell(JObject cellObj)
        {
            if (cellObj == null) return new Cell(1, 1);
            int rowspan = cellObj.Value<int?>("rowspan") ?? 1;
            int colspan = cellObj.Value<int?>("colspan") ?? 1;
            if (cellObj["colspawn"] != null && cellObj["colspan"] == null)
            {
                colspan = cellObj.Value<int>("colspawn");
            }
            if (rowspan < 1) rowspan = 1;
            if (colspan < 1) colspan = 1;
            string text = cellObj.Value<string>("text") ?? "";
            bool bold = cellObj.Value<bool?>("bold") ?? false;
            string font = cellObj.Value<string>("font") ?? "Arial";
            double size = cellObj.Value<double?>("size") ?? 10.0;
            int alignment = cellObj.Value<int?>("alignment") ?? 0;
            int justification = cellObj.Value<int?>("justification") ?? 0;
            return new Cell(rowspan, colspan, text, bold, font, size, alignment, justification);
        }

        public static Table ParseFromJson(string json)
        {
            var jobj = JObject.Parse(json);

            var properties = new TableProperties();
            if (jobj["properties"] != null)
            {
                // Only padding is taken from the properties here; any other entries are ignored by
                // this parse.
                var propsDict = jobj["properties"].ToObject<Dictionary<string, object>>();
                if (propsDict.ContainsKey("padding"))
                {
                    properties.Padding = Convert.ToDouble(propsDict["padding"]);
                }
            }

            var header = new Dictionary<string, Cell>();
            if (jobj["header"] != null)
            {
                // Header keys stay strings, so Table decides which ones are numeric columns and
                // which is the merged "-1" header.
                var headerDict = jobj["header"].ToObject<Dictionary<string, JObject>>();
                foreach (var kv in headerDict)
                {
                    header[kv.Key] = ParseCell(kv.Value);
                }
            }

            var content = new List<Cell>();
            if (jobj["content"] != null)
            {
                var contentArray = jobj["content"] as JArray;
                if (contentArray != null)
                {
                    foreach (var cellToken in contentArray)
                    {
                        content.Add(ParseCell(cellToken as JObject));
                    }
                }
            }

            return new Table(properties, header, content);
        }

        public static bool GetRenderHeaders(string json)
        {
            // Returns properties.renderHeaders when it is present and not null; otherwise it
            // returns false, and also when parsing or reading the value throws.
            try
            {
                var jobj = JObject.Parse(json);
                if (jobj["properties"] != null)
                {
                    var renderHeaders = jobj["properties"].Value<bool?>("renderHeaders");
                    if (renderHeaders.HasValue) 
                        return renderHeaders.Value;
                }
                return false; // default
            }
            catch
            {
                return false; // default if parsing fails
            }
        }
    }
}

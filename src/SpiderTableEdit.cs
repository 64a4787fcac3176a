/*
 * Opens the browser editor for an existing table chosen by clicking one of its objects. The
 * command first resolves a table group name stored as user text, trying the clicked object, then
 * the members of its groups, then any tagged object that shares a group with it. It then takes the
 * first object carrying that name and a non-empty JSON string, and turns an optional stored origin
 * into a small JSON object. It passes the name, JSON and origin to the server's pending edit
 * before opening the edit URL.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace SpiderTable
{
    public class SpiderTableEdit : Command
    {
        public SpiderTableEdit()
        {
            Instance = this;
        }

        public static SpiderTableEdit Instance { get; private set; }

        public override string EnglishName => "SpiderTableEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var server = SpiderTablePlugin.Instance?.WebServer;
                if (server == null)
                {
                    RhinoApp.WriteLine("Error: Web server is not running.");
                    return Result.Failure;
                }

                // Prompt to select an object
                var go = new GetObject();
                go.SetCommandPrompt("Click any object in a table to edit");
                // GroupSelect is off, so a click returns the single object under the cursor rather
                // than its whole group; the groups are searched by hand below.
                go.GroupSelect = false;
                go.Get();

                if (go.CommandResult() != Result.Success || go.ObjectCount == 0)
                {
                    RhinoApp.WriteLine("No object selected.");
                    return Result.Cancel;
                }

                // Get the group name from the selected object
                string selectedGroupName = null;
                var selectedObject = go.Object(0).Object();
                
                // First check if the object itself has the user string (might be the table object itself)
                selectedGroupName = selectedObject.Attributes.GetUserString("SpiderTable_GroupName");
                
                // If not, check the groups
                if (string.IsNullOrEmpty(selectedGroupName))
                {
                    // The second stage walks each group the object belongs to and stops at the
                    // first member with a non-empty name; the paired breaks exit both loops.
                    var groups = selectedObject.Attributes.GetGroupList();
                    if (groups != null)
                    {
                        foreach (var groupId in groups)
                        {
                            var members = doc.Groups.GroupMembers(groupId);
                            if (members == null) continue;
                            foreach (var member in members)
                            {
                                selectedGroupName = member.Attributes.GetUserString("SpiderTable_GroupName");
                                if (!string.IsNullOrEmpty(selectedGroupName))
                                    break;
                            }
                            if (!string.IsNullOrEmpty(selectedGroupName))
                                break;
                        }
                    }
                }
                
                // If still not found, search all objects whose ID matches
                if (string.IsNullOrEmpty(selectedGroupName))
                {
                    // The third stage inverts the search. For every object tagged with a group
                    // name, it checks whether the clicked object's ID is among the members of that
                    // object's groups, and takes the tagged object's name on the first match.
                    var selectedId = go.Object(0).ObjectId;
                    foreach (var obj in doc.Objects)
                    {
                        var objGroupName = obj.Attributes.GetUserString("SpiderTable_GroupName");
                        if (string.IsNullOrEmpty(objGroupName)) continue;
                        
                        var groups = obj.Attributes.GetGroupList();
                        if (groups == null) continue;
                        foreach (var groupId in groups)
                        {
                            var members = doc.Groups.GroupMembers(groupId);
                            if (members == null) continue;
                            foreach (var member in members)
                            {
                                if (member.Id == selectedId)
                                {
                                    selectedGroupName = objGroupName;
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(selectedGroupName))
                                break;
                        }
                        if (!string.IsNullOrEmpty(selectedGroupName))
                            break;
                    }
                }

                if (string.IsNullOrEmpty(selectedGroupName))
                {
                    RhinoApp.WriteLine("Selected object is not part of a table.");
                    return Result.Failure;
                }

                // Find the table data by searching all objects in the document for the group name
                string jsonPayload = null;
                // The origin starts as the literal text null, so the server receives valid JSON
                // even when no origin is stored or parsing fails.
                string originPayload = "null";
                
                foreach (var obj in doc.Objects)
                {
                    var objectGroupName = obj.Attributes.GetUserString("SpiderTable_GroupName");
                    // The first object in enumeration order with this name and a non-empty JSON
                    // string supplies the payload; tagged objects without JSON are skipped.
                    if (objectGroupName == selectedGroupName)
                    {
                        var json = obj.Attributes.GetUserString("SpiderTable_Json");
                        if (!string.IsNullOrEmpty(json))
                        {
                            jsonPayload = json;
                            
                            // Get origin metadata if available
                            var originStr = obj.Attributes.GetUserString("SpiderTable_Origin");
                            if (!string.IsNullOrEmpty(originStr))
                            {
                                var inv = CultureInfo.InvariantCulture;
                                // The origin is stored as three comma-separated numbers parsed
                                // with the invariant culture, so a locale that uses a comma as its
                                // decimal separator cannot misread them. Example: "1.5,-2,0" gives
                                // {"x":1.5,"y":-2,"z":0}. A wrong part count or an unparsable
                                // value leaves the origin as null.
                                var parts = originStr.Split(',');
                                if (parts.Length == 3 &&
                                    double.TryParse(parts[0], NumberStyles.Float, inv, out double ox) &&
                                    double.TryParse(parts[1], NumberStyles.Float, inv, out double oy) &&
                                    double.TryParse(parts[2], NumberStyles.Float, inv, out double oz))
                                {
                                    // Doubled braces in the interpolated string produce literal
                                    // braces, and invariant ToString keeps a dot as the decimal
                                    // point.
                                    originPayload = $"{{\"x\":{ox.ToString(inv)},\"y\":{oy.ToString(inv)},\"z\":{oz.ToString(inv)}}}";
                                }
                            }
                            break;
                        }
                    }
                }

                // Missing JSON is only a warning; the editor still opens and receives the text
                // null as its payload.
                if (string.IsNullOrEmpty(jsonPayload))
                {
                    RhinoApp.WriteLine("Table JSON not found for group: {0}. Opening editor anyway.", selectedGroupName);
                }

                // Stash pending edit and launch URL
                server.SetPendingEdit(selectedGroupName, jsonPayload ?? "null", originPayload);
                // Unlike SpiderTableAdd, this URL puts a slash between the server address and the
                // version parameter and appends the #edit fragment.
                var targetUrl = server.Url + "/" + server.VersionParam + "#edit";
                RhinoApp.WriteLine("Opening table editor for group: {0}", selectedGroupName);
                var psi = new ProcessStartInfo { FileName = targetUrl, UseShellExecute = true };
                Process.Start(psi);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error: {0}", ex.Message);
                return Result.Failure;
            }
        }
    }
}

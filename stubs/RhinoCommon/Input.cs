// Stand-in for Rhino (RhinoCommon), not the real program: getters that read what the user types
// into the host instead of clicks in a viewport. An empty line cancels, as Esc does in Rhino.
using System;
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        private string _prompt;
        private Result _result = Result.Cancel;

        public void SetCommandPrompt(string prompt)
        {
            _prompt = prompt;
        }

        public Result CommandResult() => _result;

        /// <summary>
        /// Prints the prompt and reads one typed line; an empty line or the end of the input
        /// cancels and returns null.
        /// </summary>
        protected string ReadInput(string expected)
        {
            RhinoApp.WriteLine($"{_prompt} ({expected}, empty line cancels):");
            var line = RhinoApp.ReadTypedLine()?.Trim();
            _result = string.IsNullOrEmpty(line) ? Result.Cancel : Result.Success;
            return _result == Result.Success ? line : null;
        }

        protected void Cancel()
        {
            _result = Result.Cancel;
        }
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point;

        /// <summary>
        /// Reads "x,y,z" in invariant culture, asking again until a point or a cancel is typed.
        /// </summary>
        public void Get()
        {
            string line;
            while ((line = ReadInput("x,y,z")) != null)
            {
                var parts = line.Split(',');
                if (parts.Length == 3 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                {
                    _point = new Point3d(x, y, z);
                    return;
                }
            }
        }

        public Point3d Point() => _point;
    }

    public class GetObject : GetBaseClass
    {
        private ObjRef _picked;

        /// <summary>
        /// The stand-in always picks just the object whose id is typed.
        /// </summary>
        public bool GroupSelect { get; set; }

        public int ObjectCount => _picked == null ? 0 : 1;

        /// <summary>
        /// Reads an object's id, as `List` prints it. An id that is not in the document picks
        /// nothing and cancels.
        /// </summary>
        public void Get()
        {
            var line = ReadInput("object id");
            var obj = Guid.TryParse(line, out var id) ? RhinoDoc.ActiveDoc.Objects.FindId(id) : null;
            _picked = obj == null ? null : new ObjRef(obj);
            if (obj == null) Cancel();
        }

        public ObjRef Object(int index) => _picked;
    }
}

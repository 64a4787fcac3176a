// Stand-in for Rhino (RhinoCommon), not the real program: the document's objects, their
// attributes and groups, and fonts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry)
        {
            Id = id;
            Geometry = geometry;
        }

        public Guid Id { get; }
        public ObjectAttributes Attributes { get; } = new ObjectAttributes();
        public GeometryBase Geometry { get; }

        /// <summary>
        /// Attributes here are the object's own, so there is nothing more to write back.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class ObjectAttributes
    {
        internal readonly Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        internal readonly List<int> Groups = new List<int>();

        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            UserStrings[key] = value;
            return true;
        }

        /// <summary>
        /// Null when the object is in no group, as in Rhino.
        /// </summary>
        public int[] GetGroupList() => Groups.Count == 0 ? null : Groups.ToArray();
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        internal ObjRef(RhinoObject obj)
        {
            _object = obj;
        }

        public Guid ObjectId => _object.Id;

        public RhinoObject Object() => _object;
    }

    public class Font
    {
        public enum FontWeight
        {
            Normal,
            Bold
        }

        public enum FontStyle
        {
            Upright
        }

        public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough)
        {
            Bold = weight == FontWeight.Bold;
        }

        internal bool Bold { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public Guid AddText(TextEntity text) => Add(text);

        public Guid AddCurve(Curve curve) => Add(curve);

        private Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(Guid.NewGuid(), geometry);
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Groups are known by their index; a deleted group keeps its index with no name, and its name
    /// is free again. Names are unique among the groups that stand.
    /// </summary>
    public class GroupTable
    {
        private readonly List<string> _names = new List<string>();
        private readonly ObjectTable _objects;

        internal GroupTable(ObjectTable objects)
        {
            _objects = objects;
        }

        /// <summary>
        /// Returns the new group's index, or -1 when a group of that name stands already.
        /// </summary>
        public int Add(string groupName)
        {
            if (_names.Contains(groupName)) return -1;
            _names.Add(groupName);
            return _names.Count - 1;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var obj = _objects.FindId(objectId);
            if (obj == null || NameOf(groupIndex) == null) return false;
            if (!obj.Attributes.Groups.Contains(groupIndex)) obj.Attributes.Groups.Add(groupIndex);
            return true;
        }

        public RhinoObject[] GroupMembers(int groupIndex) =>
            _objects.Where(o => o.Attributes.Groups.Contains(groupIndex)).ToArray();

        public int Find(string groupName) => groupName == null ? -1 : _names.IndexOf(groupName);

        public bool Delete(int groupIndex)
        {
            if (NameOf(groupIndex) == null) return false;
            _names[groupIndex] = null;
            foreach (var obj in _objects) obj.Attributes.Groups.Remove(groupIndex);
            return true;
        }

        internal string NameOf(int groupIndex) =>
            groupIndex >= 0 && groupIndex < _names.Count ? _names[groupIndex] : null;
    }
}

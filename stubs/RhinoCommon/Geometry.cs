// Stand-in for Rhino (RhinoCommon), not the real program: the geometry that the plug-in makes,
// with bounding boxes worked out from it. Planes keep the world's X and Y axes: every plane the
// plug-in makes has the Z axis as its normal.
using System;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    /// <summary>
    /// Only the Z axis is made, as the normal of the plug-in's planes; nothing reads its parts.
    /// </summary>
    public struct Vector3d
    {
        private readonly double _x, _y, _z;

        public Vector3d(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.ZAxis);

        public Point3d Origin { get; set; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public Point3d Min { get; }
        public Point3d Max { get; }
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public abstract class Curve : GeometryBase
    {
    }

    /// <summary>
    /// A closed polyline through its corner points.
    /// </summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(Point3d[] points)
        {
            Points = points;
        }

        internal Point3d[] Points { get; }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(
            new Point3d(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
            new Point3d(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z)));
    }

    public struct Rectangle3d
    {
        private readonly Plane _plane;
        private readonly double _width;
        private readonly double _height;

        public Rectangle3d(Plane plane, double width, double height)
        {
            _plane = plane;
            _width = width;
            _height = height;
        }

        public NurbsCurve ToNurbsCurve()
        {
            var o = _plane.Origin;
            return new NurbsCurve(new[]
            {
                o,
                new Point3d(o.X + _width, o.Y, o.Z),
                new Point3d(o.X + _width, o.Y + _height, o.Z),
                new Point3d(o.X, o.Y + _height, o.Z)
            });
        }
    }

    [Flags]
    public enum TextJustification
    {
        Left = 1,
        Center = 2,
        Right = 4,
        Bottom = 0x10000,
        Middle = 0x20000,
        Top = 0x40000
    }

    /// <summary>
    /// One line of text. Its size is estimated: each character is 0.6 of the text height wide
    /// (0.65 when bold), and the line is one text height high.
    /// </summary>
    public class TextEntity : GeometryBase
    {
        public Plane Plane { get; set; }
        public string Text { get; set; }
        public double TextHeight { get; set; }
        public TextJustification Justification { get; set; }
        public Font Font { get; set; }

        /// <summary>
        /// The text is placed about its plane's origin by its justification; no horizontal or
        /// vertical flag counts as left and bottom.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double width = (Text ?? "").Length * (Font?.Bold == true ? 0.65 : 0.6) * TextHeight;
            var o = Plane.Origin;
            double x = o.X;
            if (Justification.HasFlag(TextJustification.Center)) x -= width / 2;
            else if (Justification.HasFlag(TextJustification.Right)) x -= width;
            double y = o.Y;
            if (Justification.HasFlag(TextJustification.Middle)) y -= TextHeight / 2;
            else if (Justification.HasFlag(TextJustification.Top)) y -= TextHeight;
            return new BoundingBox(new Point3d(x, y, o.Z), new Point3d(x + width, y + TextHeight, o.Z));
        }
    }
}

// Plain stand-in for the Rhino.Geometry API: only the members that src/ calls, computed from their input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (length == 0)
                return false;
            this = this * (1 / length);
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
    }

    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => p * (1 / s);
    }

    public struct Line
    {
        public Point3d From, To;

        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public double Length => From.DistanceTo(To);
    }

    public struct Ray3d
    {
        public Point3d Position;
        public Vector3d Direction;

        public Ray3d(Point3d position, Vector3d direction)
        {
            Position = position;
            Direction = direction;
        }

        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d Normal;

        /// <summary>
        /// Rhino's Plane(origin, normal) also builds X and Y axes. This stub keeps only the
        /// unitized normal, and a zero normal stays zero, so IsValid is then false.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            Origin = origin;
            Normal = normal;
        }

        /// <summary>
        /// Rhino's Plane.Unset holds unset values in every field, but here every field is zero.
        /// </summary>
        public static Plane Unset => default;
        /// <summary>
        /// Rhino also requires orthonormal axes, while this checks only the length of the normal.
        /// </summary>
        public bool IsValid => Math.Abs(Normal.Length - 1) < 1e-9;
        public Point3d ClosestPoint(Point3d point) => point + Normal * -Vector3d.Multiply(point - Origin, Normal);
    }

    public struct Sphere
    {
        public Point3d Center;
        public double Radius;

        public Sphere(Point3d center, double radius)
        {
            Center = center;
            Radius = radius;
        }
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;

        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Point3d Center => Plane.Origin;
    }

    public class RTreeEventArgs : EventArgs
    {
        public int Id { get; internal set; }
    }

    /// <summary>
    /// A plain list searched point by point; it finds what a real spatial tree would.
    /// </summary>
    public class RTree
    {
        private readonly List<KeyValuePair<Point3d, int>> _items = new List<KeyValuePair<Point3d, int>>();

        public bool Insert(Point3d point, int elementId)
        {
            _items.Add(new KeyValuePair<Point3d, int>(point, elementId));
            return true;
        }

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var item in _items.Where(i => i.Key.DistanceTo(sphere.Center) <= sphere.Radius))
                callback(this, new RTreeEventArgs { Id = item.Value });
            return true;
        }
    }

    public abstract class GeometryBase
    {
        public abstract GeometryBase Duplicate();
    }

    /// <summary>
    /// Holds its control net as a mesh; the stand-in evaluates no limit surface.
    /// </summary>
    public class SubD : GeometryBase
    {
        internal readonly Mesh ControlNet;

        internal SubD(Mesh controlNet)
        {
            ControlNet = controlNet.DuplicateMesh();
        }

        public static SubD? CreateFromMesh(Mesh mesh) => new SubD(mesh);
        public override GeometryBase Duplicate() => new SubD(ControlNet);
    }

    /// <summary>
    /// Holds the mesh that meshing returns.
    /// </summary>
    public class Brep : GeometryBase
    {
        internal readonly Mesh Mesh;

        internal Brep(Mesh mesh)
        {
            Mesh = mesh.DuplicateMesh();
        }

        public override GeometryBase Duplicate() => new Brep(Mesh);
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    public enum CurveKnotStyle
    {
        Chord,
        ChordPeriodic
    }

    /// <summary>
    /// A polyline through its points.
    /// </summary>
    public class Curve : GeometryBase
    {
        public readonly List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points)
        {
            Points = points.ToList();
        }

        public override GeometryBase Duplicate() => new Curve(Points);

        /// <summary>
        /// The degree is ignored and the result is a polyline through the points, where Rhino fits
        /// a smooth curve of that degree.
        /// </summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots = CurveKnotStyle.Chord)
        {
            var curve = new Curve(points);
            if (curve.Points.Count < 2)
                return null;
            if (knots == CurveKnotStyle.ChordPeriodic && curve.Points[0].DistanceTo(curve.Points[curve.Points.Count - 1]) > 0)
                curve.Points.Add(curve.Points[0]);
            return curve;
        }

        // Each span is sampled, and each sample moved to the closest point of the mesh.
        public Curve? PullToMesh(Mesh mesh, double tolerance)
        {
            // The tolerance argument is ignored here, while Rhino uses it when pulling.
            const int samplesPerSpan = 8;
            var samples = new List<Point3d>();
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                for (int s = 0; s < samplesPerSpan; s++)
                    samples.Add(Points[i] + (Points[i + 1] - Points[i]) * ((double)s / samplesPerSpan));
            }
            samples.Add(Points[Points.Count - 1]);
            var pulled = samples.Select(p => mesh.ClosestPoint(p)).ToList();
            return pulled.Any(p => double.IsNaN(p.X)) ? null : new Curve(pulled);
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // Möller-Trumbore on each triangle (a quad as two); the nearest parameter, or -1 on a miss.
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = -1;
            foreach (var (a, b, c) in mesh.Triangles())
            {
                Vector3d e1 = b - a, e2 = c - a;
                Vector3d p = Vector3d.CrossProduct(ray.Direction, e2);
                double det = Vector3d.Multiply(e1, p);
                if (Math.Abs(det) < 1e-12)
                    continue;
                Vector3d s = ray.Position - a;
                double u = Vector3d.Multiply(s, p) / det;
                Vector3d q = Vector3d.CrossProduct(s, e1);
                double v = Vector3d.Multiply(ray.Direction, q) / det;
                double t = Vector3d.Multiply(e2, q) / det;
                if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9 && t >= 0 && (best < 0 || t < best))
                    best = t;
            }
            return best;
        }
    }
}

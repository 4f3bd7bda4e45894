// Plain stand-in for the Rhino.Geometry mesh API: only the members that src/ calls, computed from their input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;

        // A triangle repeats its third index as the fourth.
        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<MeshFace> F = new List<MeshFace>();
        internal List<Vector3d> N = new List<Vector3d>();
        internal List<Vector3d> FN = new List<Vector3d>();
        internal List<Color> Colors = new List<Color>();
        internal List<(int, int)>? Edges;

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        /// <summary>
        /// The density is ignored and the control net itself is returned, where Rhino meshes the
        /// smooth limit surface.
        /// </summary>
        public static Mesh? CreateFromSubD(SubD subd, int displayDensity) => CreateFromSubDControlNet(subd);

        public static Mesh? CreateFromSubDControlNet(SubD subd)
        {
            var mesh = subd.ControlNet.DuplicateMesh();
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// The meshing parameters are ignored and the Brep's stored mesh is copied.
        /// </summary>
        public static Mesh[]? CreateFromBrep(Brep brep, MeshingParameters parameters) => new[] { brep.Mesh.DuplicateMesh() };

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public void Append(Mesh other)
        {
            int offset = V.Count;
            V.AddRange(other.V);
            F.AddRange(other.F.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            N.AddRange(other.N);
            FN.AddRange(other.FN);
            Colors.AddRange(other.Colors);
            Edges = null;
        }

        // Drops the vertices that no face uses, with their normals and colours.
        public bool Compact()
        {
            var used = F.SelectMany(f => f.Corners).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            foreach (int i in used)
                map[i] = map.Count;
            if (N.Count == V.Count)
                N = used.Select(i => N[i]).ToList();
            if (Colors.Count == V.Count)
                Colors = used.Select(i => Colors[i]).ToList();
            V = used.Select(i => V[i]).ToList();
            F = F.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
            Edges = null;
            return true;
        }

        // Joins the vertices that share one position.
        public bool Weld(double angleToleranceRadians)
        {
            // The angle tolerance is ignored, so only vertices at exactly the same position are
            // joined, whatever their normals, while Rhino also compares normals against that
            // tolerance.
            var first = new Dictionary<Point3d, int>();
            var map = V.Select((p, i) => first.TryGetValue(p, out int j) ? j : first[p] = i).ToList();
            F = F.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
            return Compact();
        }

        internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            foreach (var f in F)
            {
                yield return (V[f.A], V[f.B], V[f.C]);
                if (f.IsQuad)
                    yield return (V[f.A], V[f.C], V[f.D]);
            }
        }

        // The closest point of any face; NaN when the mesh has none.
        internal Point3d ClosestPoint(Point3d point)
        {
            var best = new Point3d(double.NaN, 0, 0);
            foreach (var (a, b, c) in Triangles())
            {
                var plane = new Plane(a, Vector3d.CrossProduct(b - a, c - a));
                Point3d onPlane = plane.ClosestPoint(point);
                var sides = new[] { (a, b), (b, c), (c, a) };
                bool inside = sides.All(e => Vector3d.Multiply(Vector3d.CrossProduct(e.Item2 - e.Item1, onPlane - e.Item1), plane.Normal) >= 0);
                Point3d candidate = inside ? onPlane : sides.Select(e => ClosestOnSegment(point, e.Item1, e.Item2)).OrderBy(p => p.DistanceTo(point)).First();
                if (double.IsNaN(best.X) || candidate.DistanceTo(point) < best.DistanceTo(point))
                    best = candidate;
            }
            return best;
        }

        private static Point3d ClosestOnSegment(Point3d point, Point3d from, Point3d to)
        {
            Vector3d along = to - from;
            double t = Vector3d.Multiply(point - from, along) / Vector3d.Multiply(along, along);
            return from + along * Math.Max(0, Math.Min(1, t));
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            var normal = Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B]);
            normal.Unitize();
            return normal;
        }
    }

    public class MeshVertexList
    {
        private readonly Mesh _mesh;
        internal MeshVertexList(Mesh mesh) => _mesh = mesh;

        public int Count => _mesh.V.Count;
        public Point3d this[int index] => _mesh.V[index];

        /// <summary>
        /// Points keep double precision here, whereas Rhino stores mesh vertices as
        /// single-precision floats by default.
        /// </summary>
        public int Add(Point3d point)
        {
            _mesh.V.Add(point);
            return _mesh.V.Count - 1;
        }

        public bool SetVertex(int index, double x, double y, double z)
        {
            _mesh.V[index] = new Point3d(x, y, z);
            return true;
        }

        public bool SetVertex(int index, Point3d point) => SetVertex(index, point.X, point.Y, point.Z);
        public int[] GetVertexFaces(int index) => Enumerable.Range(0, _mesh.F.Count).Where(i => _mesh.F[i].Corners.Contains(index)).ToArray();
    }

    public class MeshFaceList
    {
        private readonly Mesh _mesh;
        internal MeshFaceList(Mesh mesh) => _mesh = mesh;

        public int Count => _mesh.F.Count;
        public MeshFace this[int index] => _mesh.F[index];
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

        public int AddFace(int a, int b, int c, int d)
        {
            _mesh.F.Add(new MeshFace(a, b, c, d));
            _mesh.Edges = null;
            return _mesh.F.Count - 1;
        }

        public void RemoveAt(int index)
        {
            _mesh.F.RemoveAt(index);
            _mesh.Edges = null;
        }

        public Point3d GetFaceCenter(int index)
        {
            var corners = _mesh.F[index].Corners;
            return corners.Aggregate(Point3d.Origin, (sum, i) => sum + _mesh.V[i]) / corners.Length;
        }
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh _mesh;
        internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

        public Vector3d this[int index] => _mesh.N[index];

        // Each vertex normal is the average of the normals of the faces around it.
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh.V.Count];
            foreach (var f in _mesh.F)
            {
                Vector3d normal = _mesh.FaceNormal(f);
                foreach (int i in f.Corners)
                    sums[i] += normal;
            }
            for (int i = 0; i < sums.Length; i++)
                sums[i].Unitize();
            _mesh.N = sums.ToList();
            return true;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh _mesh;
        internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;

        public bool ComputeFaceNormals()
        {
            _mesh.FN = _mesh.F.Select(_mesh.FaceNormal).ToList();
            return true;
        }
    }

    public class MeshVertexColorList
    {
        private readonly Mesh _mesh;
        internal MeshVertexColorList(Mesh mesh) => _mesh = mesh;

        public int Count => _mesh.Colors.Count;
        public Color this[int index] => _mesh.Colors[index];

        public int Add(Color color)
        {
            _mesh.Colors.Add(color);
            return _mesh.Colors.Count - 1;
        }

        public bool SetColor(int index, Color color)
        {
            if (index >= _mesh.Colors.Count)
                return false;
            _mesh.Colors[index] = color;
            return true;
        }
    }

    /// <summary>
    /// Each distinct vertex pair of the faces, in the order first met, listed again whenever the
    /// faces change, so a collapse renumbers them.
    /// </summary>
    public class MeshTopologyEdgeList
    {
        private readonly Mesh _mesh;
        /// <summary>
        /// Edges join mesh vertex indices, so two unwelded vertices at one position give separate
        /// edges. Rhino's topology edges join topology vertices, which merge coincident vertices.
        /// </summary>
        private List<(int, int)> Edges => _mesh.Edges ??= _mesh.F.SelectMany(f => Sides(f.Corners)).Distinct().ToList();

        internal MeshTopologyEdgeList(Mesh mesh) => _mesh = mesh;

        private static IEnumerable<(int, int)> Sides(int[] c) => c.Select((v, k) => (Math.Min(v, c[(k + 1) % c.Length]), Math.Max(v, c[(k + 1) % c.Length])));

        public int Count => Edges.Count;
        public Line EdgeLine(int index) => new Line(_mesh.V[Edges[index].Item1], _mesh.V[Edges[index].Item2]);

        // Both ends join at the midpoint; faces left with fewer than three corners are dropped.
        public bool CollapseEdge(int index)
        {
            var (keep, drop) = Edges[index];
            _mesh.V[keep] = (_mesh.V[keep] + _mesh.V[drop]) * 0.5;
            int Map(int i) => i == drop ? keep : i;
            var faces = new List<MeshFace>();
            foreach (var f in _mesh.F)
            {
                var c = f.Corners.Select(Map).Distinct().ToArray();
                if (c.Length >= 3)
                    faces.Add(new MeshFace(c[0], c[1], c[2], c[c.Length - 1]));
            }
            _mesh.F = faces;
            _mesh.Edges = null;
            return true;
        }
    }
}

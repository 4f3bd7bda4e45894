/*
 * Grasshopper component that edits a duplicate of the input mesh inside a sphere around Center
 * with the given Radius. Mode 0 moves vertices inside the sphere toward the average of their face
 * neighbours, weighted by a linear falloff and by Strength. Mode 1 replaces each face whose centre
 * lies inside the sphere with a fan of triangles around that centre. Mode 2 collapses topology
 * edges whose two ends both lie inside the sphere. Any other mode value leaves the geometry
 * unchanged. In every case the result is compacted, its normals are recomputed, and it is output
 * as a new mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace SubDMeshTools
{
    public class LocalMeshOperationComponent : GH_Component
    {
        public LocalMeshOperationComponent()
          : base("Local Mesh Sculpt", "LocalSculpt", "Applies localized sculpting operations (Smooth, Subdivide, Simplify) to a mesh", "SubDTools", "Sculpting")
        {
        }

        public override Guid ComponentGuid => new Guid("729cbbf1-2fa1-4560-84c2-6ba9d57a9cf9");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var bitmap = new System.Drawing.Bitmap(24, 24);
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.FromArgb(180, 180, 180), 1f), 2, 2, 20, 20);
                    g.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.Black, 1.5f), 6, 6, 12, 12);
                    g.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.Red, 1.5f), 10, 10, 6, 6);
                }
                return bitmap;
            }
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The input mesh to modify", GH_ParamAccess.item);
            pManager.AddPointParameter("Center", "C", "Center of the local influence brush", GH_ParamAccess.item);
            // Radius, Mode and Strength have defaults, so these inputs can be left unconnected.
            pManager.AddNumberParameter("Radius", "R", "Radius of influence", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Mode", "Mode", "Operation mode (0 = Smooth, 1 = Subdivide, 2 = Simplify)", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Strength", "S", "Strength factor (0 to 1) for smoothing", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("OutMesh", "OM", "The modified output mesh", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;
            Point3d center = Point3d.Origin;
            double radius = 1.0;
            int mode = 0;
            double strength = 0.5;

            // Mesh and Center are required; the solve ends without output if either cannot be
            // read.
            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetData(1, ref center)) return;
            // These reads ignore failure, so the defaults set above remain in place.
            DA.GetData(2, ref radius);
            DA.GetData(3, ref mode);
            DA.GetData(4, ref strength);

            // A successful read can still yield a null mesh, and that case also ends the solve.
            if (mesh == null) return;

            // Duplicate mesh to modify
            Mesh target = mesh.DuplicateMesh();
            target.Normals.ComputeNormals();
            target.FaceNormals.ComputeFaceNormals();

            if (mode == 0) // Smooth
            {
                // Find vertices within the radius using an RTree search
                RTree tree = new RTree();
                // Each vertex is inserted with its own index as the tree id, so the sphere search
                // below returns vertex indices directly.
                for (int i = 0; i < target.Vertices.Count; i++)
                {
                    tree.Insert(target.Vertices[i], i);
                }

                List<int> affectedVerts = new List<int>();
                // The callback collects the id of every vertex the tree reports inside the sphere.
                tree.Search(new Sphere(center, radius), (object? s, RTreeEventArgs e) =>
                {
                    affectedVerts.Add(e.Id);
                });

                // Compute Laplacian smoothed positions
                var newPositions = new Dictionary<int, Point3d>();
                // New positions are gathered first and applied only after the loop. This way every
                // average uses the neighbours' positions from before this pass, not positions
                // already moved by it.
                foreach (int vi in affectedVerts)
                {
                    // Calculate influence factor based on distance
                    double dist = center.DistanceTo(target.Vertices[vi]);
                    // Influence falls off linearly from 1 at the centre to 0 at the radius. For
                    // example, with radius 2 and distance 0.5, the influence is 0.75.
                    double influence = 1.0 - (dist / radius);
                    // The clamp keeps the influence from going negative for a vertex reported at a
                    // distance beyond the radius.
                    if (influence < 0) influence = 0;

                    // Get adjacent vertices
                    int[]? adjFaces = target.Vertices.GetVertexFaces(vi);
                    // A vertex with no faces has no neighbours to average, so it keeps its
                    // position.
                    if (adjFaces == null || adjFaces.Length == 0) continue;

                    // Neighbours are all other corners of every face around the vertex, so a quad
                    // also adds its diagonal corner. The set removes corners that several faces
                    // share.
                    var neighbors = new HashSet<int>();
                    foreach (int fi in adjFaces)
                    {
                        MeshFace face = target.Faces[fi];
                        if (face.A != vi) neighbors.Add(face.A);
                        if (face.B != vi) neighbors.Add(face.B);
                        if (face.C != vi) neighbors.Add(face.C);
                        // The fourth corner is read only for quads.
                        if (face.IsQuad && face.D != vi) neighbors.Add(face.D);
                    }

                    if (neighbors.Count == 0) continue;

                    Point3d avg = Point3d.Origin;
                    foreach (int ni in neighbors)
                    {
                        avg += target.Vertices[ni];
                    }
                    // avg is now the centroid of the neighbour corners.
                    avg /= neighbors.Count;

                    Point3d original = target.Vertices[vi];
                    // The vertex moves a fraction influence × strength of the way to the centroid.
                    // For example, influence 0.75 and strength 0.5 move it 37.5% of the way.
                    newPositions[vi] = original + (avg - original) * (influence * strength);
                }

                // Apply updates
                foreach (var kvp in newPositions)
                {
                    target.Vertices.SetVertex(kvp.Key, kvp.Value);
                }
            }
            else if (mode == 1) // Subdivide localized
            {
                // Find faces in radius
                List<int> affectedFaces = new List<int>();
                // A face is selected only by the distance of its centre, so a face that crosses
                // the sphere is split only if its centre lies inside.
                for (int i = 0; i < target.Faces.Count; i++)
                {
                    if (target.Faces.GetFaceCenter(i).DistanceTo(center) <= radius)
                    {
                        affectedFaces.Add(i);
                    }
                }

                // Split each affected face around its center
                var splitFaces = affectedFaces.OrderByDescending(x => x).ToList();
                // Faces are processed from the highest index down. Removing face fi then shifts
                // only higher indices, which have already been handled, while the new faces are
                // added at the end. The lower indices still to be processed stay valid.
                foreach (int fi in splitFaces)
                {
                    MeshFace f = target.Faces[fi];
                    Point3d fc = target.Faces.GetFaceCenter(fi);
                    // The face centre becomes a new vertex that every triangle of the fan shares.
                    int centerIdx = target.Vertices.Add(fc);

                    if (f.IsTriangle)
                    {
                        int v0 = f.A, v1 = f.B, v2 = f.C;
                        // Each new triangle keeps the original edge order, such as v0 to v1, so
                        // the fan keeps the face's orientation.
                        target.Faces.RemoveAt(fi);
                        target.Faces.AddFace(v0, v1, centerIdx);
                        target.Faces.AddFace(v1, v2, centerIdx);
                        target.Faces.AddFace(v2, v0, centerIdx);
                    }
                    else if (f.IsQuad)
                    {
                        int v0 = f.A, v1 = f.B, v2 = f.C, v3 = f.D;
                        // A quad becomes four triangles, one on each of its edges, all meeting at
                        // the centre vertex.
                        target.Faces.RemoveAt(fi);
                        target.Faces.AddFace(v0, v1, centerIdx);
                        target.Faces.AddFace(v1, v2, centerIdx);
                        target.Faces.AddFace(v2, v3, centerIdx);
                        target.Faces.AddFace(v3, v0, centerIdx);
                    }
                }
            }
            else if (mode == 2) // Simplify/Remesh local collapse edges
            {
                // Edges are recorded by their end coordinates rather than by index, because
                // indices change after each collapse.
                List<Line> collapseEdges = new List<Line>();
                for (int i = 0; i < target.TopologyEdges.Count; i++)
                {
                    Line edgeLine = target.TopologyEdges.EdgeLine(i);
                    if (edgeLine.From.DistanceTo(center) <= radius && edgeLine.To.DistanceTo(center) <= radius)
                    {
                        collapseEdges.Add(edgeLine);
                    }
                }

                // Collapse each edge. Each collapse renumbers the topology edges, so the edge is
                // found again by its ends; one that an earlier collapse has moved or removed is left.
                foreach (Line line in collapseEdges)
                {
                    for (int ei = 0; ei < target.TopologyEdges.Count; ei++)
                    {
                        Line edgeLine = target.TopologyEdges.EdgeLine(ei);
                        // The match uses exact point equality and accepts either direction of the
                        // edge.
                        if (edgeLine.Equals(line) || edgeLine.Equals(new Line(line.To, line.From)))
                        {
                            target.TopologyEdges.CollapseEdge(ei);
                            break;
                        }
                    }
                }
            }

            // Compact runs after every mode, and normals are recomputed because vertices or faces
            // may have changed.
            target.Compact();
            target.Normals.ComputeNormals();
            target.FaceNormals.ComputeFaceNormals();

            DA.SetData(0, target);
        }
    }
}

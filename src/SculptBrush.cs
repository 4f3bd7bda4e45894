/*
 * Sculpts a copy of the target object by deforming a per-stroke reference mesh, which is the SubD
 * control net or a duplicate of the plain mesh. BeginStroke builds that reference mesh and an
 * RTree over its vertices, so it must run before ApplyBrush, which returns early without them.
 * Each dab gathers the vertices near the brush center, weights them by falloff and a vertex-color
 * lock mask, and moves or colors them according to the mode. Subdivide and Simplify then change
 * topology locally. The result is rebuilt into a SubD or copied into a mesh, replaces the document
 * object and is redrawn, and EndStroke clears the per-stroke state.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SubDMeshTools
{
    /// <summary>
    /// Sculpting brush that deforms the control net (or mesh) of the target object.
    /// Uses two meshes: Control Net (deformed) + Evaluated Mesh (collision & paint surface)
    /// </summary>
    public class SculptBrush : SculptMouseCallback
    {
        /// <summary>
        /// After construction only its Id is used, as the key for each document Replace.
        /// </summary>
        private readonly RhinoObject _targetObject;
        private readonly bool _isSubD;
        /// <summary>
        /// _isSubD decides which of _workingSubD and _workingMesh the constructor fills; the other
        /// stays null.
        /// </summary>
        private SubD? _workingSubD;
        private Mesh? _workingMesh;
        /// <summary>
        /// Ids stored in the tree are vertex indices of the current _referenceMesh, so the tree is
        /// valid only until that mesh's vertex list changes.
        /// </summary>
        private RTree? _vertexTree;

        // Algorithm State
        private Mesh? _referenceMesh;    // Control Cage (drives SubD shape and topology)
        private Mesh? _paintSurface;     // Evaluated Mesh (smooth silhouette for painting collision)
        /// <summary>
        /// Center of the last dab that got past the early returns; frameDelta is measured from it.
        /// </summary>
        private Point3d _previousCenter;
        /// <summary>
        /// False at the start of each stroke, so the first dab sets both stroke centers to its own
        /// center and gets a zero frame delta.
        /// </summary>
        private bool _hasPrevCenter;
        private Point3d _strokeStartCenter; // Used for stable Grab/Drag strokes
        /// <summary>
        /// Created empty by BeginStroke, filled by Drag the first time each vertex index is seen in
        /// a stroke, and set to null by EndStroke.
        /// </summary>
        private Dictionary<int, Point3d>? _dragInitialPositions; // Original positions before drag stroke

        public SculptBrush(RhinoObject targetObject)
        {
            _targetObject = targetObject;
            _isSubD = targetObject.Geometry is SubD;

            if (_isSubD)
            {
                // The copy is edited instead of the document object, which only changes through
                // the Replace calls in ApplyBrush.
                _workingSubD = targetObject.Geometry.Duplicate() as SubD;
                // Use evaluated mesh for sculpt painting collision
                _paintSurface = Mesh.CreateFromSubD(_workingSubD, 1);
            }
            else
            {
                // For a plain mesh the working mesh and the paint surface are one instance, so
                // collision follows the sculpted shape directly.
                _workingMesh = targetObject.Geometry.Duplicate() as Mesh;
                _paintSurface = _workingMesh;
            }

            // Both face and vertex normals are computed on the paint surface before any stroke
            // hits it.
            _paintSurface.FaceNormals.ComputeFaceNormals();
            _paintSurface.Normals.ComputeNormals();
        }

        /// <summary>
        /// These accessors expose the working geometry after strokes; only the getter that matches
        /// IsSubD returns a non-null value.
        /// </summary>
        public bool IsSubD() => _isSubD;
        public Mesh? GetFinalMesh() => _workingMesh;
        public SubD? GetFinalSubD() => _workingSubD;
        public Guid GetTargetId() => _targetObject.Id;

        /// <summary>
        /// Prepares one stroke by building the reference mesh that the dabs deform and the spatial
        /// index over its vertices.
        /// </summary>
        public override void BeginStroke()
        {
            // Initialize algorithm state
            if (_isSubD)
            {
                // Extract low-res control net for sculpting deformation engine
                _referenceMesh = Mesh.CreateFromSubDControlNet(_workingSubD!);
            }
            else
            {
                // The plain mesh is duplicated so the dabs edit a separate copy; after each dab
                // ApplyBrush copies it back into _workingMesh.
                _referenceMesh = _workingMesh!.DuplicateMesh();
            }

            // Build fresh spatial index tree for changing topology/vertices
            // The tree maps points to vertex indices of the reference mesh. Any change to its
            // vertex list needs a rebuild, as LocalSubdivideMesh does.
            RebuildVertexTree();

            // Clearing these makes the next dab start fresh stroke tracking and fresh Drag start
            // positions.
            _hasPrevCenter = false;
            _dragInitialPositions = new Dictionary<int, Point3d>();
        }

        public override void EndStroke()
        {
            // Only plain meshes are welded, using the active document's angle tolerance; SubD
            // objects are left as the last dab rebuilt them.
            if (!_isSubD && _workingMesh != null)
            {
                _workingMesh.Weld(RhinoDoc.ActiveDoc.ModelAngleToleranceRadians);
            }
            // Clear the state when sculpting stroke finishes
            _referenceMesh = null;
            // With these null, ApplyBrush does nothing until the next BeginStroke.
            _vertexTree = null;
            _hasPrevCenter = false;
            _dragInitialPositions = null;
        }

        protected override Mesh? GetPaintSurface()
        {
            // Paint over the evaluated, smooth mesh for accurate collision
            return _paintSurface;
        }

        /// <summary>
        /// One dab works in three phases. New positions are gathered into a dictionary while
        /// reading only the positions from before the dab, they are then written back, and finally
        /// topology and document geometry are updated.
        /// </summary>
        protected override void ApplyBrush(RhinoDoc doc, Point3d center, bool reverse, Vector3d cameraDirection, BrushMode mode)
        {
            if (_referenceMesh == null || _vertexTree == null)
                return;

            // Initialize stroke tracking
            if (!_hasPrevCenter)
            {
                // Seeds the Drag origin and the frame delta on the first dab of the stroke.
                _strokeStartCenter = center;
                _previousCenter = center;
                _hasPrevCenter = true;
            }

            // Collect vertices inside brush radius using RTree spatial index
            var verticesToProcess = new List<int>();
            // The RTree reports points whose boxes meet the sphere, so the loop below checks the
            // true distance again.
            var searchSphere = new Sphere(center, SavedOuterRadius);
            _vertexTree.Search(searchSphere, (sender, e) =>
            {
                verticesToProcess.Add(e.Id);
            });

            // Subdivide and Simplify run even without vertices in range;
            // other modes exit early when no vertices are found.
            if (verticesToProcess.Count == 0 && mode != BrushMode.Subdivide && mode != BrushMode.Simplify)
                return;

            // Dictionary to hold updated positions: vertex index -> new position
            var updatedPositions = new Dictionary<int, Point3d>();

            // Frame-to-frame cursor delta used by Move and Nudge
            Vector3d frameDelta = center - _previousCenter;

            // Compute average plane for Flatten mode
            Plane flattenPlane = Plane.Unset;
            // The plane passes through the brush center and uses the normalized sum of the vertex
            // normals in range. With no vertices it stays Unset, and Flatten and Scrape then skip
            // every vertex.
            if (mode == BrushMode.Flatten || mode == BrushMode.Scrape)
            {
                var avgPoints = new List<Point3d>();
                Vector3d avgNormal = Vector3d.Zero;
                foreach (int index in verticesToProcess)
                {
                    avgPoints.Add(_referenceMesh.Vertices[index]);
                    avgNormal += _referenceMesh.Normals[index];
                }
                if (avgPoints.Count > 0)
                {
                    avgNormal.Unitize();
                    flattenPlane = new Plane(center, avgNormal);
                }
            }

            foreach (int index in verticesToProcess)
            {
                Point3d vertex = _referenceMesh.Vertices[index];
                double distance = vertex.DistanceTo(center);

                // Filters out search hits that lie in the sphere's bounding region but beyond the
                // outer radius.
                if (distance > SavedOuterRadius)
                    continue;

                // Compute linear falloff factor
                double factor = 1.0;
                // Linear falloff between the radii. With inner 2, outer 4 and distance 3, t = 0.5
                // and factor = 0.5. Inside the inner radius the factor stays 1, and if outer is
                // not above inner it drops to 0.
                if (distance > SavedInnerRadius)
                {
                    if (SavedOuterRadius > SavedInnerRadius)
                    {
                        double t = (distance - SavedInnerRadius) / (SavedOuterRadius - SavedInnerRadius);
                        factor = 1.0 - t;
                    }
                    else
                    {
                        factor = 0.0;
                    }
                }

                // Reverse flips the sign for every mode that uses baseMove. Move, Drag and Nudge
                // ignore it, and Flatten uses its absolute value.
                double baseMove = SavedStrength;
                if (reverse) baseMove = -baseMove;

                Vector3d normal = _referenceMesh.Normals[index];
                Vector3d moveVector = Vector3d.Zero;

                // Exclusion Mask: Use vertex colors to lock the area (Paint black = 0.0 = locked)
                double maskVal = 0.0; // Default to unlocked when there are no vertex colors
                // Colors only count when the vertex index has an entry. Black (0,0,0) gives
                // maskVal 1 and invLock 0, so the vertex is locked, and white gives invLock 1.
                // Gray 128 gives invLock of about 0.50.
                if (_referenceMesh.VertexColors.Count > 0 && index < _referenceMesh.VertexColors.Count)
                {
                    var c = _referenceMesh.VertexColors[index];
                    // Average channel brightness (0.0-255.0)
                    double luminance = (c.R + c.G + c.B) / 3.0;
                    maskVal = 1.0 - (luminance / 255.0);
                }

                // Inverted locking falloff: 1.0 = fully unlocked, 0.0 = locked
                double invLock = 1.0 - maskVal;
                // Clamping keeps invLock in 0..1 so it only scales a move down and never reverses
                // it.
                if (invLock < 0.0) invLock = 0.0;
                if (invLock > 1.0) invLock = 1.0;

                switch (mode)
                {
                    // Neighbors are every other corner of the faces around the vertex, so the far
                    // corner of a quad counts too. At strength 1, factor 1 and invLock 1 the
                    // vertex lands exactly on the neighbor average.
                    case BrushMode.Smooth:
                        // Laplacian smoothing: move vertex towards average neighbor position
                        var vertexFaces = _referenceMesh.Vertices.GetVertexFaces(index);
                        // Here continue skips to the next vertex of the foreach and leaves this
                        // one unmoved.
                        if (vertexFaces == null || vertexFaces.Length == 0) continue;

                        var neighborIndices = new HashSet<int>();
                        foreach (int faceIndex in vertexFaces)
                        {
                            var face = _referenceMesh.Faces[faceIndex];
                            if (face.A != index) neighborIndices.Add(face.A);
                            if (face.B != index) neighborIndices.Add(face.B);
                            if (face.C != index) neighborIndices.Add(face.C);
                            if (face.IsQuad && face.D != index) neighborIndices.Add(face.D);
                        }

                        if (neighborIndices.Count == 0) continue;

                        Point3d avgNeighbor = Point3d.Origin;
                        foreach (int n in neighborIndices)
                        {
                            avgNeighbor += _referenceMesh.Vertices[n];
                        }
                        avgNeighbor /= neighborIndices.Count;

                        moveVector = avgNeighbor - vertex;
                        updatedPositions[index] = vertex + (moveVector * baseMove * factor * invLock);
                        break;

                    // Moves along the vertex normal by strength times falloff times lock; a
                    // negative strength from reverse pushes inward.
                    case BrushMode.Inflate:
                        updatedPositions[index] = vertex + normal * baseMove * factor * invLock;
                        break;

                    // Offsets along the normal by strength times falloff times lock, so reverse
                    // flips the direction.
                    case BrushMode.Clay:
                        // Clay: offset vertices along the normal, scaled by brush strength
                        double clayMove = baseMove * factor;
                        updatedPositions[index] = vertex + normal * clayMove * invLock;
                        break;

                    // Every vertex in range follows the cursor's movement since the last processed
                    // dab. Deltas of 0.0001 or less, including the first dab, move nothing.
                    case BrushMode.Move:
                        if (frameDelta.Length > 0.0001)
                        {
                            updatedPositions[index] = vertex + frameDelta * factor * invLock;
                        }
                        break;

                    // The offset is always measured from the stroke start and applied to the
                    // position recorded when the vertex first entered the brush, so repeated dabs
                    // do not add up. For example, a start at (0,0,0), a center at (3,0,0) and
                    // factor 0.5 put the vertex at its initial position plus (1.5,0,0).
                    case BrushMode.Drag:
                        // Strict absolute grab: target = initial + total_delta from stroke start, no decay
                        if (!_dragInitialPositions.ContainsKey(index))
                        {
                            _dragInitialPositions[index] = vertex;
                        }
                        Point3d initialPos = _dragInitialPositions[index];
                        Vector3d totalDelta = center - _strokeStartCenter;
                        updatedPositions[index] = initialPos + totalDelta * factor * invLock;
                        break;

                    // The frame delta is projected onto two axes perpendicular to the camera
                    // direction, which drops its depth component. If the cross product with Z is
                    // shorter than 0.01, X is used instead.
                    case BrushMode.Nudge:
                        // Project drag onto the view plane
                        Vector3d rightAxis = Vector3d.CrossProduct(cameraDirection, Vector3d.ZAxis);
                        if (rightAxis.Length < 0.01)
                        {
                            rightAxis = Vector3d.CrossProduct(cameraDirection, Vector3d.XAxis);
                        }
                        rightAxis.Unitize();

                        // Worked case for a top view with camera (0,0,-1): right is (0,-1,0) and
                        // up is (-1,0,0). A delta of (1,2,5) gives dx -2 and dy -1, so screenDelta
                        // is (1,2,0).
                        Vector3d upAxis = Vector3d.CrossProduct(cameraDirection, rightAxis);
                        upAxis.Unitize();

                        double dx = Vector3d.Multiply(frameDelta, rightAxis);
                        double dy = Vector3d.Multiply(frameDelta, upAxis);

                        Vector3d screenDelta = (rightAxis * dx) + (upAxis * dy);
                        if (screenDelta.Length > 0.0001)
                        {
                            updatedPositions[index] = vertex + screenDelta * factor * invLock;
                        }
                        break;

                    // The pull toward the center is a fixed 0.2 unit step. The normal push uses
                    // -baseMove, so a positive strength pushes inward, the reverse of Inflate.
                    case BrushMode.Crease:
                        // Crease: pull towards brush center and simultaneously push along the normal to create a creased sharp fold
                        Vector3d centerDir = center - vertex;
                        centerDir.Unitize();
                        Vector3d creaseVector = centerDir * 0.2 + normal * -baseMove;
                        updatedPositions[index] = vertex + creaseVector * factor * invLock;
                        break;

                    // Both modes move the vertex the fraction factor times |strength| times
                    // invLock of the way to its projection on the plane. At strength 0.5 and
                    // factor 1 it goes halfway, and reverse does not change the direction.
                    case BrushMode.Flatten:
                    case BrushMode.Scrape:
                        if (!flattenPlane.IsValid) continue;
                        // Closest point on average flatten plane
                        Point3d projPoint = flattenPlane.ClosestPoint(vertex);
                        // Flatten profile is controlled by absolute strength
                        double fStrength = factor * Math.Abs(baseMove) * invLock;
                        updatedPositions[index] = vertex + (projPoint - vertex) * fStrength;
                        break;

                    // The vertex moves the fraction strength times 0.2 times falloff of its offset
                    // to the center. At strength 1 and factor 1 that is 20%, and reverse pushes it
                    // away instead.
                    case BrushMode.Pinch:
                        // Pull towards the exact center of the brush stroke
                        Vector3d pinchVector = center - vertex;
                        updatedPositions[index] = vertex + pinchVector * baseMove * 0.2 * factor * invLock;
                        break;

                    // Writes the brush color with no falloff or lock, and moves nothing. Colors
                    // painted here feed the lock mask on later dabs, so darker paint locks more.
                    case BrushMode.Paint:
                        _referenceMesh.VertexColors.SetColor(index, SavedSculptColor);
                        break;
                }
            }

            // Update positions
            foreach (var pair in updatedPositions)
            {
                // Writing happens only after every vertex is evaluated, so Smooth and the others
                // read positions from before the dab; coordinates are stored as single precision.
                Point3d pos = pair.Value;
                _referenceMesh.Vertices.SetVertex(pair.Key, (float)pos.X, (float)pos.Y, (float)pos.Z);
            }

            // Handle Topological modes (Subdivide, Simplify) outside the vertex loop
            if (mode == BrushMode.Subdivide)
            {
                // Replaces _referenceMesh with a refined copy and rebuilds the tree; vertex moves
                // from this dab were already written into the mesh it copies.
                LocalSubdivideMesh(center, SavedOuterRadius);
            }
            else if (mode == BrushMode.Simplify && !_isSubD)
            {
                // Runs only for plain meshes; with a SubD, Simplify leaves the control net's
                // topology unchanged.
                LocalSimplifyMesh(center, SavedOuterRadius);
            }

            // Synchronize calculations between control mesh and evaluated surface
            if (_isSubD)
            {
                // The whole SubD is rebuilt from the control net on every dab. If creation returns
                // null, the document and _workingSubD keep the last good shape while the reference
                // mesh keeps this dab's edits.
                SubD? rebuiltSubD = SubD.CreateFromMesh(_referenceMesh);
                if (rebuiltSubD != null)
                {
                    _workingSubD = rebuiltSubD;
                    // Create evaluated mesh for collision and visual feedback
                    _paintSurface = Mesh.CreateFromSubD(_workingSubD, 1);
                    _paintSurface.FaceNormals.ComputeFaceNormals();

                    // Push updated SubD shape back into document object
                    doc.Objects.Replace(_targetObject.Id, _workingSubD);
                }
            }
            else
            {
                // A duplicate keeps the reference mesh and the working mesh separate, so later
                // dabs do not edit the geometry handed to the document.
                _workingMesh = _referenceMesh.DuplicateMesh();
                _paintSurface = _workingMesh;
                doc.Objects.Replace(_targetObject.Id, _workingMesh);
            }

            // Dabs that return early skip this line, so the next frameDelta spans all cursor
            // movement since the last processed dab.
            _previousCenter = center;
            doc.Views.Redraw();
        }

        // Subdivide mesh locally inside brush sphere boundary
        private void LocalSubdivideMesh(Point3d center, double radius)
        {
            // A face is affected when its center lies within the radius; faces that only partly
            // overlap the brush are judged by their center alone.
            var affectedFaces = new List<int>();
            for (int i = 0; i < _referenceMesh.Faces.Count; i++)
            {
                Point3d faceCenter = _referenceMesh.Faces.GetFaceCenter(i);
                if (faceCenter.DistanceTo(center) <= radius)
                {
                    affectedFaces.Add(i);
                }
            }

            if (affectedFaces.Count == 0) return;

            // An edge key is "min-max" of its vertex indices, so two faces sharing an edge give
            // one key and one midpoint. For example, vertices 12 and 7 give "7-12".
            var edgesToSplit = new HashSet<string>();
            foreach (int faceIdx in affectedFaces)
            {
                var f = _referenceMesh.Faces[faceIdx];
                int a = f.A, b = f.B, c = f.C;
                string eA = $"{Math.Min(a, b)}-{Math.Max(a, b)}";
                string eB = $"{Math.Min(b, c)}-{Math.Max(b, c)}";
                string eC = $"{Math.Min(c, a)}-{Math.Max(c, a)}";
                edgesToSplit.Add(eA);
                edgesToSplit.Add(eB);
                edgesToSplit.Add(eC);

                // For a quad, eC above joins c and a across the face; the quad branch below uses
                // eC2 and eD for its last two sides.
                if (f.IsQuad)
                {
                    int d = f.D;
                    string eC2 = $"{Math.Min(c, d)}-{Math.Max(c, d)}";
                    string eD = $"{Math.Min(d, a)}-{Math.Max(d, a)}";
                    edgesToSplit.Add(eC2);
                    edgesToSplit.Add(eD);
                }
            }

            // Original vertices are copied in order, so old indices a, b, c and d stay valid in
            // newMesh and new points are appended after them.
            var newMesh = new Mesh();
            for (int i = 0; i < _referenceMesh.Vertices.Count; i++)
            {
                newMesh.Vertices.Add(_referenceMesh.Vertices[i]);
            }
            // Colors are copied and appended in step with the vertices, which keeps color index i
            // matching vertex index i.
            if (_referenceMesh.VertexColors.Count > 0)
            {
                for (int i = 0; i < _referenceMesh.VertexColors.Count; i++)
                {
                    newMesh.VertexColors.Add(_referenceMesh.VertexColors[i]);
                }
            }

            // Maps each edge key to the index of its midpoint vertex in newMesh, parsing the key
            // back into its two ends.
            var edgeMap = new Dictionary<string, int>();
            foreach (string edge in edgesToSplit)
            {
                string[] parts = edge.Split('-');
                int vA = int.Parse(parts[0]);
                int vB = int.Parse(parts[1]);
                Point3d pA = _referenceMesh.Vertices[vA];
                Point3d pB = _referenceMesh.Vertices[vB];
                Point3d pMid = (pA + pB) * 0.5;
                int newVertIdx = newMesh.Vertices.Add(pMid);
                edgeMap[edge] = newVertIdx;

                if (_referenceMesh.VertexColors.Count > 0)
                {
                    var cA = _referenceMesh.VertexColors[vA];
                    var cB = _referenceMesh.VertexColors[vB];
                    // Integer channel averages; for example, red 255 and 0 give 127.
                    var cMid = System.Drawing.Color.FromArgb(
                        (cA.A + cB.A) / 2,
                        (cA.R + cB.R) / 2,
                        (cA.G + cB.G) / 2,
                        (cA.B + cB.B) / 2
                    );
                    newMesh.VertexColors.Add(cMid);
                }
            }

            // newMesh replaces _referenceMesh only at the end of this block, so an exception
            // leaves the mesh and tree unchanged and just prints the message.
            try
            {
                // Every face is rebuilt, not only the affected ones, so an outside neighbor
                // sharing a split edge is also split and no midpoint is left on an unsplit edge.
                for (int faceIdx = 0; faceIdx < _referenceMesh.Faces.Count; faceIdx++)
                {
                    var f = _referenceMesh.Faces[faceIdx];
                    int a = f.A, b = f.B, c = f.C;
                    string eA = $"{Math.Min(a, b)}-{Math.Max(a, b)}";
                    string eB = $"{Math.Min(b, c)}-{Math.Max(b, c)}";
                    string eC = $"{Math.Min(c, a)}-{Math.Max(c, a)}";
                    bool sA = edgesToSplit.Contains(eA);
                    bool sB = edgesToSplit.Contains(eB);
                    bool sC = edgesToSplit.Contains(eC);

                    // Triangles split into two pieces when one edge is split and three when two
                    // are. When all three are split they become four, a corner triangle at each
                    // vertex plus a middle one.
                    if (f.IsTriangle)
                    {
                        if (!sA && !sB && !sC)
                        {
                            newMesh.Faces.AddFace(a, b, c);
                        }
                        else if (sA && !sB && !sC)
                        {
                            int mAB = edgeMap[eA];
                            newMesh.Faces.AddFace(a, mAB, c);
                            newMesh.Faces.AddFace(mAB, b, c);
                        }
                        else if (!sA && sB && !sC)
                        {
                            int mBC = edgeMap[eB];
                            newMesh.Faces.AddFace(b, mBC, a);
                            newMesh.Faces.AddFace(mBC, c, a);
                        }
                        else if (!sA && !sB && sC)
                        {
                            int mCA = edgeMap[eC];
                            newMesh.Faces.AddFace(c, mCA, b);
                            newMesh.Faces.AddFace(mCA, a, b);
                        }
                        else if (sA && sB && !sC)
                        {
                            int mAB = edgeMap[eA];
                            int mBC = edgeMap[eB];
                            newMesh.Faces.AddFace(a, mAB, c);
                            newMesh.Faces.AddFace(mAB, b, mBC);
                            newMesh.Faces.AddFace(mAB, mBC, c);
                        }
                        else if (!sA && sB && sC)
                        {
                            int mBC = edgeMap[eB];
                            int mCA = edgeMap[eC];
                            newMesh.Faces.AddFace(b, mBC, a);
                            newMesh.Faces.AddFace(mBC, c, mCA);
                            newMesh.Faces.AddFace(mBC, mCA, a);
                        }
                        else if (sA && !sB && sC)
                        {
                            int mCA = edgeMap[eC];
                            int mAB = edgeMap[eA];
                            newMesh.Faces.AddFace(c, mCA, b);
                            newMesh.Faces.AddFace(mCA, a, mAB);
                            newMesh.Faces.AddFace(mCA, mAB, b);
                        }
                        else
                        {
                            int mAB = edgeMap[eA];
                            int mBC = edgeMap[eB];
                            int mCA = edgeMap[eC];
                            newMesh.Faces.AddFace(a, mAB, mCA);
                            newMesh.Faces.AddFace(b, mBC, mAB);
                            newMesh.Faces.AddFace(c, mCA, mBC);
                            newMesh.Faces.AddFace(mAB, mBC, mCA);
                        }
                    }
                    else if (f.IsQuad)
                    {
                        int d = f.D;
                        string eC2 = $"{Math.Min(c, d)}-{Math.Max(c, d)}";
                        string eD = $"{Math.Min(d, a)}-{Math.Max(d, a)}";
                        bool sC2 = edgesToSplit.Contains(eC2);
                        bool sD = edgesToSplit.Contains(eD);

                        // Quads stay whole with no split sides and become four quads around a
                        // center point with all four split. Otherwise they become a fan of
                        // triangles from a center point.
                        if (!sA && !sB && !sC2 && !sD)
                        {
                            newMesh.Faces.AddFace(a, b, c, d);
                        }
                        else if (sA && sB && sC2 && sD)
                        {
                            int mAB = edgeMap[eA]; int mBC = edgeMap[eB];
                            int mCD = edgeMap[eC2]; int mDA = edgeMap[eD];

                            Point3d pA = _referenceMesh.Vertices[a];
                            Point3d pB = _referenceMesh.Vertices[b];
                            Point3d pC = _referenceMesh.Vertices[c];
                            Point3d pD = _referenceMesh.Vertices[d];
                            Point3d pCenter = (pA + pB + pC + pD) * 0.25;
                            int cIdx = newMesh.Vertices.Add(pCenter);

                            if (_referenceMesh.VertexColors.Count > 0)
                            {
                                var ca = _referenceMesh.VertexColors[a]; var cb = _referenceMesh.VertexColors[b];
                                var cc = _referenceMesh.VertexColors[c]; var cd = _referenceMesh.VertexColors[d];
                                var cCenter = System.Drawing.Color.FromArgb(
                                    (ca.A + cb.A + cc.A + cd.A) / 4, (ca.R + cb.R + cc.R + cd.R) / 4,
                                    (ca.G + cb.G + cc.G + cd.G) / 4, (ca.B + cb.B + cc.B + cd.B) / 4
                                );
                                newMesh.VertexColors.Add(cCenter);
                            }

                            newMesh.Faces.AddFace(a, mAB, cIdx, mDA);
                            newMesh.Faces.AddFace(b, mBC, cIdx, mAB);
                            newMesh.Faces.AddFace(c, mCD, cIdx, mBC);
                            newMesh.Faces.AddFace(d, mDA, cIdx, mCD);
                        }
                        else
                        {
                            // Corners and the split midpoints are listed in boundary order. With
                            // one side split there are five points, so the fan has five triangles.
                            var bounds = new List<int>();
                            bounds.Add(a);
                            if (sA) bounds.Add(edgeMap[eA]);
                            bounds.Add(b);
                            if (sB) bounds.Add(edgeMap[eB]);
                            bounds.Add(c);
                            if (sC2) bounds.Add(edgeMap[eC2]);
                            bounds.Add(d);
                            if (sD) bounds.Add(edgeMap[eD]);

                            Point3d pA = _referenceMesh.Vertices[a];
                            Point3d pB = _referenceMesh.Vertices[b];
                            Point3d pC = _referenceMesh.Vertices[c];
                            Point3d pD = _referenceMesh.Vertices[d];
                            Point3d pCenter = (pA + pB + pC + pD) * 0.25;
                            // The center vertex and its averaged color are added together, so
                            // colors stay aligned with vertices.
                            int cIdx = newMesh.Vertices.Add(pCenter);

                            if (_referenceMesh.VertexColors.Count > 0)
                            {
                                var ca = _referenceMesh.VertexColors[a]; var cb = _referenceMesh.VertexColors[b];
                                var cc = _referenceMesh.VertexColors[c]; var cd = _referenceMesh.VertexColors[d];
                                var cCenter = System.Drawing.Color.FromArgb(
                                    (ca.A + cb.A + cc.A + cd.A) / 4, (ca.R + cb.R + cc.R + cd.R) / 4,
                                    (ca.G + cb.G + cc.G + cd.G) / 4, (ca.B + cb.B + cc.B + cd.B) / 4
                                );
                                newMesh.VertexColors.Add(cCenter);
                            }

                            for (int i = 0; i < bounds.Count; i++)
                            {
                                newMesh.Faces.AddFace(bounds[i], bounds[(i + 1) % bounds.Count], cIdx);
                            }
                        }
                    }
                }

                // Compact drops vertices no face uses. Normals are recomputed because several
                // modes read them, and the tree is rebuilt for the new indices.
                newMesh.Compact();
                newMesh.Normals.ComputeNormals();
                newMesh.FaceNormals.ComputeFaceNormals();
                _referenceMesh = newMesh;
                RebuildVertexTree();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Subdivide error: " + ex.Message);
            }
        }

        // Simplify mesh locally inside brush sphere by collapsing shortest edges
        private void LocalSimplifyMesh(Point3d center, double radius)
        {
            // Gather TopologyEdges that lie within the brush radius
            var affectedEdges = new List<Tuple<Line, double>>(); // (edgeLine, length)
            // An edge qualifies only when both of its ends lie within the radius.
            for (int i = 0; i < _referenceMesh.TopologyEdges.Count; i++)
            {
                Line edge = _referenceMesh.TopologyEdges.EdgeLine(i);

                if (edge.From.DistanceTo(center) <= radius && edge.To.DistanceTo(center) <= radius)
                {
                    affectedEdges.Add(new Tuple<Line, double>(edge, edge.Length));
                }
            }

            if (affectedEdges.Count == 0) return;

            // Sort by shortest edge length first to maintain topological stability
            var sortedEdges = affectedEdges.OrderBy(e => e.Item2).ToList();

            foreach (var entry in sortedEdges)
            {
                // Each collapse renumbers the topology edges, so the edge is found again by its ends;
                // one that an earlier collapse has moved or removed is left as it is.
                for (int edgeIdx = 0; edgeIdx < _referenceMesh.TopologyEdges.Count; edgeIdx++)
                {
                    Line edge = _referenceMesh.TopologyEdges.EdgeLine(edgeIdx);
                    if (edge.Equals(entry.Item1) || edge.Equals(new Line(entry.Item1.To, entry.Item1.From)))
                    {
                        // Collapse edge topology
                        _referenceMesh.TopologyEdges.CollapseEdge(edgeIdx);
                        break;
                    }
                }
            }

            // Compact mesh to remove detached/shifted vertices
            _referenceMesh.Compact();
            // Normals are recomputed because the brush modes read them on the next dab.
            _referenceMesh.Normals.ComputeNormals();
            _referenceMesh.FaceNormals.ComputeFaceNormals();

            // Compact renumbers the vertices, so the tree is rebuilt for the next dab, as
            // LocalSubdivideMesh does.
            RebuildVertexTree();
        }

        /// <summary>
        /// Inserts each vertex point with its index as id; these ids are what the Search callback
        /// in ApplyBrush collects. A non-null _referenceMesh is required.
        /// </summary>
        private void RebuildVertexTree()
        {
            _vertexTree = new RTree();
            for (int i = 0; i < _referenceMesh!.Vertices.Count; i++)
            {
                _vertexTree.Insert(_referenceMesh.Vertices[i], i);
            }
        }
    }
}

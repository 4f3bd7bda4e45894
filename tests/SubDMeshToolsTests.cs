/*
 * Tests for the SubDMeshTools plug-in, run against the host stubs. Each test gets a new document
 * set as active and brush settings reset to inner radius 1, outer radius 2 and strength 0.2, and
 * any sculpt session is stopped when the test ends. Grid builds an 11 x 11 vertex test mesh, and
 * At turns grid coordinates into that mesh's vertex index. StartOn adds a shape as object 0,
 * selects it and runs a brush command, and Stroke then drives the active view's mouse and reads
 * back object 0. Grasshopper components are tested by calling Solve on them directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using SubDMeshTools;
using Xunit;

// The sculpt session is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubDMeshTools.Tests
{
    public class SubDMeshToolsTests : IDisposable
    {
        private readonly RhinoDoc _doc = new RhinoDoc();

        /// <summary>
        /// Runs once for the class, so the plug-in assembly is loaded before any test instance is
        /// built.
        /// </summary>
        static SubDMeshToolsTests()
        {
            PlugIn.Load(typeof(SculptManager).Assembly.Location);
        }

        public SubDMeshToolsTests()
        {
            // xUnit builds a new instance for each test, so every test starts on its own empty
            // document.
            RhinoDoc.ActiveDoc = _doc;
            // The saved brush settings are static and some tests change them, so they are reset
            // here to stop one test's values leaking into the next.
            SculptMouseCallback.SavedInnerRadius = 1.0;
            SculptMouseCallback.SavedOuterRadius = 2.0;
            SculptMouseCallback.SavedStrength = 0.2;
        }

        /// <summary>
        /// Called after every test, including tests that have already ended the session themselves.
        /// </summary>
        public void Dispose() => SculptManager.StopMode();

        // A flat 10 x 10 grid of unit quads around the origin, white or coloured by position;
        // bumpy raises every other vertex.
        private static Mesh Grid(bool bumpy = false, bool coloured = false)
        {
            var mesh = new Mesh();
            for (int y = -5; y <= 5; y++)
            {
                for (int x = -5; x <= 5; x++)
                {
                    // In C#, an odd negative sum gives -1 from % 2, so only vertices with an even
                    // x + y are raised: (0,0) goes to 0.5 and (1,0) stays at 0.
                    mesh.Vertices.Add(new Point3d(x, y, bumpy && (x + y) % 2 == 0 ? 0.5 : 0));
                    // Red and green run from 0 to 200 across the grid, so x = -5, y = 5 gives (0,
                    // 200, 255); the subdivide test recomputes this from each vertex's position.
                    mesh.VertexColors.Add(coloured ? Color.FromArgb(20 * (x + 5), 20 * (y + 5), 255) : Color.White);
                }
            }
            for (int y = 0; y < 10; y++)
            {
                for (int x = 0; x < 10; x++)
                    mesh.Faces.AddFace(y * 11 + x, y * 11 + x + 1, (y + 1) * 11 + x + 1, (y + 1) * 11 + x);
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// The grid centre (0,0) is index 5 * 11 + 5 = 60, and (1,0) is 61.
        /// </summary>
        private static int At(int x, int y) => (y + 5) * 11 + x + 5;

        private void StartOn(GeometryBase shape, string command)
        {
            _doc.Objects.Add(shape);
            // The document is empty at this point, so the shape just added is always object 0.
            _doc.Objects[0].Select(true);
            // The test fails at once if the brush command reports failure.
            Assert.True(RhinoApp.RunScript(command, false));
        }

        private Mesh Stroke(bool ctrl, params Point[] points)
        {
            var view = _doc.Views.ActiveView;
            view.MouseDown(points[0], ctrl);
            foreach (var point in points.Skip(1))
                view.MouseMove(point, ctrl);
            view.MouseUp(points.Last(), ctrl);
            // The cast means this helper only suits meshes; the SubD test reads its geometry
            // directly.
            return (Mesh)_doc.Objects[0].Geometry;
        }

        [Fact]
        public void DrawOnShapePullsTheCurveOntoTheShape()
        {
            var component = GH_Component.Registered["DrawOnShape"];
            var points = new List<Point3d> { new Point3d(-3, -3, 2), new Point3d(0, 1, 3), new Point3d(3, 2, 2) };
            // The three points lie above the flat grid, so the curve must be pulled down to Z = 0,
            // and its last point must be the last input dropped straight down.
            var curve = (Curve)component.Solve(Grid(), points)[0]!;
            Assert.Empty(component.RuntimeMessages);
            Assert.All(curve.Points, p => Assert.Equal(0, p.Z, 6));
            Assert.Equal(new Point3d(3, 2, 0), curve.Points.Last());

            // The third input set to true must close the curve, so its first and last points
            // match.
            var closed = (Curve)component.Solve(Grid(), points, true)[0]!;
            Assert.Equal(closed.Points[0], closed.Points.Last());
            // A single point only gives a warning; Single also checks that messages from the
            // previous solve were cleared.
            component.Solve(Grid(), points.Take(1).ToList());
            Assert.Equal(GH_RuntimeMessageLevel.Warning, component.RuntimeMessages.Single().Key);
            // A curve given as the shape must give exactly one error.
            component.Solve(curve, points);
            Assert.Equal(GH_RuntimeMessageLevel.Error, component.RuntimeMessages.Single().Key);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void LocalMeshSculptChangesOnlyWhatLiesInTheSphere(int mode)
        {
            var mesh = Grid(true);
            var result = (Mesh)GH_Component.Registered["LocalSculpt"].Solve(mesh, Point3d.Origin, 2.5, mode)[0]!;
            // Positions are sorted as strings, so the check does not depend on vertex order:
            // everything outside the 2.5 sphere must match exactly and something inside must
            // differ.
            IEnumerable<string> Positions(Mesh m, bool inside) => Enumerable.Range(0, m.Vertices.Count).Select(i => m.Vertices[i]).Where(p => p.DistanceTo(Point3d.Origin) <= 2.5 == inside).Select(p => p.ToString()).OrderBy(p => p);
            Assert.Equal(Positions(mesh, false), Positions(result, false));
            Assert.NotEqual(Positions(mesh, true), Positions(result, true));
        }

        [Fact]
        public void BrushCommandsStartSwitchAndStopTheSession()
        {
            StartOn(Grid(), "SmoothBrush");
            Assert.Equal(BrushMode.Smooth, SculptManager.ActiveBrush!.CurrentMode);
            Assert.True(SculptManager.ActivePanel!.Visible);
            RhinoApp.RunScript("ClayBrush", false);
            Assert.Equal(BrushMode.Clay, SculptManager.ActiveBrush!.CurrentMode);
            // Running the active brush's own command a second time ends the session.
            RhinoApp.RunScript("ClayBrush", false);
            Assert.Null(SculptManager.ActiveBrush);

            // With nothing selected and nothing remembered, the command prompts for the object.
            BaseBrushCommand.ActiveSculptObjectId = Guid.Empty;
            // The queued line answers the object prompt with object index 0.
            RhinoApp.CommandLine.Add("0");
            RhinoApp.RunScript("FlattenBrush", false);
            Assert.Equal(BrushMode.Flatten, SculptManager.ActiveBrush!.CurrentMode);
            RhinoApp.RaiseEscapeKeyPressed();
            Assert.Null(SculptManager.ActiveBrush);

            RhinoApp.RunScript("MoveBrush", false);
            BaseBrushCommand.ActiveSculptObjectId = Guid.Empty;
            // An empty answer to the prompt makes the command fail and leaves no brush active.
            RhinoApp.CommandLine.Add("");
            Assert.False(RhinoApp.RunScript("MoveBrush", false));
            Assert.Null(SculptManager.ActiveBrush);
        }

        [Fact]
        public void AStrokeMovesTheVerticesInsideTheBrushOnly()
        {
            var mesh = Grid();
            // The black vertex at (1,0) lies only 1 from the centre, yet the loop below expects it
            // to stay at Z = 0.
            mesh.VertexColors.SetColor(At(1, 0), Color.Black);
            StartOn(mesh, "InflateBrush");
            var inflated = Stroke(false, new Point(0, 0));
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                bool moves = mesh.Vertices[i].DistanceTo(Point3d.Origin) < 2 && i != At(1, 0);
                Assert.Equal(moves, inflated.Vertices[i].Z > 0);
            }
            // The centre rises by the full strength of 0.2; the Ctrl stroke on the same spot must
            // bring it back to 0.
            Assert.Equal(0.2, inflated.Vertices[At(0, 0)].Z, 6);
            Assert.Equal(0, Stroke(true, new Point(0, 0)).Vertices[At(0, 0)].Z, 6);
        }

        [Fact]
        public void AStrokeOnASubDReplacesItInTheDocument()
        {
            StartOn(SubD.CreateFromMesh(Grid())!, "ClayBrush");
            _doc.Views.ActiveView.MouseDown(new Point(0, 0), false);
            _doc.Views.ActiveView.MouseUp(new Point(0, 0), false);
            // The stroke must replace the SubD with a new one; its control net keeps the grid's
            // vertex order, so At still applies.
            var controlNet = Mesh.CreateFromSubDControlNet((SubD)_doc.Objects[0].Geometry)!;
            Assert.Equal(0.2, controlNet.Vertices[At(0, 0)].Z, 6);
        }

        [Fact]
        public void TheConduitDrawsBothRadiiWhereTheBrushLastHit()
        {
            StartOn(Grid(), "SmoothBrush");
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // The conduit writes its circles to the console, so output is captured until the
            // session stops and then restored.
            Console.SetOut(output);
            Stroke(false, new Point(1, 2));
            SculptManager.StopMode();
            Console.SetOut(standardOutput);
            // The outer radius 2 is drawn in white and the inner radius 1 in red, both centred on
            // the last hit at (1,2,0).
            Assert.Equal(new[] { "Circle at 1,2,0 radius 2 (White)", "Circle at 1,2,0 radius 1 (Red)" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ThePanelChangesTheSettingsAndTheMode()
        {
            StartOn(Grid(true), "SmoothBrush");
            var panel = SculptManager.ActivePanel!;
            panel.InnerRadiusBox.Value = 0.5m;
            panel.OuterRadiusBox.Value = 3m;
            panel.StrengthBox.Value = 1m;
            panel.ModeBox.SelectedItem = BrushMode.Scrape;
            // The panel's boxes write straight through to the saved static settings.
            Assert.Equal(new[] { 0.5, 3, 1 }, new[] { SculptMouseCallback.SavedInnerRadius, SculptMouseCallback.SavedOuterRadius, SculptMouseCallback.SavedStrength });

            // Scrape flattens the bumps within the radius onto the plane through the brush centre.
            var scraped = Stroke(false, new Point(0, 0));
            Assert.Equal(BrushMode.Scrape, SculptManager.ActiveBrush!.CurrentMode);
            // The raised centre vertex at 0.5 sets the plane, so it stays; (1,0), starting at 0,
            // is pulled part of the way up toward it.
            Assert.Equal(0.5, scraped.Vertices[At(0, 0)].Z, 6);
            Assert.InRange(scraped.Vertices[At(1, 0)].Z, 0.1, 0.49);
        }

        [Fact]
        public void FalloffDropsLinearlyBetweenTheRadii()
        {
            SculptMouseCallback.SavedOuterRadius = 3;
            StartOn(Grid(), "InflateBrush");
            var mesh = Stroke(false, new Point(0, 0));
            // Inner 1, outer 3, strength 0.2: x = 0 and 1 get the full 0.2, x = 2 is halfway so it
            // gets 0.2 * (3 - 2) / (3 - 1) = 0.1, and x = 3 sits on the outer radius so it gets 0.
            Assert.Equal(new[] { 0.2, 0.2, 0.1, 0 }, Enumerable.Range(0, 4).Select(x => Math.Round(mesh.Vertices[At(x, 0)].Z, 6)));
        }

        [Fact]
        public void LocalSubdivideKeepsTheMeshConformingWithItsColoursAligned()
        {
            StartOn(Grid(false, true), "SmoothBrush");
            SculptManager.ActiveBrush!.CurrentMode = BrushMode.Subdivide;
            var mesh = Stroke(false, new Point(0, 0));
            // The grid starts with 100 faces, so more than that means something was split.
            Assert.True(mesh.Faces.Count > 100);

            // Every edge inside the grid is shared by two faces, so no face has a hanging vertex.
            var edges = Enumerable.Range(0, mesh.Faces.Count).Select(i => mesh.Faces[i]).SelectMany(f => f.IsQuad ? new[] { (f.A, f.B), (f.B, f.C), (f.C, f.D), (f.D, f.A) } : new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) }).GroupBy(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2)));
            // Only border edges, at |x| or |y| = 5, may belong to a single face.
            foreach (var edge in edges.Where(e => e.Count() == 1))
                Assert.True(new[] { edge.Key.Item1, edge.Key.Item2 }.All(v => Math.Abs(mesh.Vertices[v].X) == 5 || Math.Abs(mesh.Vertices[v].Y) == 5));
            Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
            for (int i = 0; i < mesh.Vertices.Count; i++)
                Assert.Equal(Color.FromArgb((int)(20 * (mesh.Vertices[i].X + 5)), (int)(20 * (mesh.Vertices[i].Y + 5)), 255).ToArgb(), mesh.VertexColors[i].ToArgb());
        }

        [Fact]
        public void LocalSimplifyCollapsesEdgesAlongAStroke()
        {
            StartOn(Grid(), "SmoothBrush");
            SculptManager.ActiveBrush!.CurrentMode = BrushMode.Simplify;
            // The stroke runs along the row y = 4, inside the brush.
            var mesh = Stroke(false, new Point(-2, 4), new Point(0, 4), new Point(2, 4));
            // The grid starts with 121 vertices, so at most 120 means at least one edge collapsed.
            Assert.InRange(mesh.Vertices.Count, 1, 120);
            Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
        }
    }
}

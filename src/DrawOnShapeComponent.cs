/*
 * Grasshopper component that fits a curve through the given points and pulls it onto a mesh
 * version of the input shape. A SubD is meshed at display density 3, and a Brep is meshed with
 * default meshing parameters, its meshes joined into one. A mesh input is used as it is. The curve
 * is degree 3: it is periodic and passes back through the first point when Closed is set, and open
 * otherwise. If any stage fails, the solve stops with a runtime message and sets no output.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace SubDMeshTools
{
    public class DrawOnShapeComponent : GH_Component
    {
        public DrawOnShapeComponent()
          : base("Draw on Shape", "DrawOnShape", "Interpolates points on a mesh/SubD and pulls the curve to its surface", "SubDTools", "Drawing")
        {
        }

        // Static Unique GUID for the component to prevent conflicts in Grasshopper
        public override Guid ComponentGuid => new Guid("46752bf0-3a5a-4b95-a22c-7b4bf72d1f65");

        /// <summary>
        /// The icon is drawn fresh on every read of this property: a 24×24 transparent bitmap with
        /// a grey circle and a blue Bezier stroke across it.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var bitmap = new System.Drawing.Bitmap(24, 24);
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.FromArgb(50, 50, 50), 1.5f), 3, 3, 18, 18);
                    g.DrawBezier(new System.Drawing.Pen(System.Drawing.Color.DeepSkyBlue, 2f),
                        new System.Drawing.Point(4, 12), new System.Drawing.Point(10, 4),
                        new System.Drawing.Point(14, 20), new System.Drawing.Point(20, 12));
                }
                return bitmap;
            }
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Shape", "S", "The SubD, Mesh, or Brep shape to draw on", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P", "The list of points on/near the shape to interpolate", GH_ParamAccess.list);
            // The default of false is used when nothing is connected to Closed.
            pManager.AddBooleanParameter("Closed", "C", "Should the curve be periodic/closed?", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "The projected curve on the shape", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GeometryBase? shapeGeom = null;
            List<Point3d> points = new List<Point3d>();
            bool closed = false;

            // Shape and Points are both required, and the solve ends without a message if either
            // cannot be read.
            if (!DA.GetData(0, ref shapeGeom)) return;
            if (!DA.GetDataList(1, points)) return;
            // The result of this read is ignored, so an unreadable Closed value keeps the default
            // of false.
            DA.GetData(2, ref closed);

            // A closed curve needs at least 3 points and an open one at least 2. For example, 2
            // points with Closed set gives this warning.
            if (points.Count < (closed ? 3 : 2))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Not enough points to create curve");
                return;
            }

            // Extract mesh representation of the shape for pulling
            Mesh? shapeMesh = null;
            if (shapeGeom is SubD subD)
            {
                // The second argument is the SubD display density used for the meshing.
                shapeMesh = Mesh.CreateFromSubD(subD, 3);
            }
            else if (shapeGeom is Brep brep)
            {
                // Meshing a Brep can return several meshes, and they are appended into one mesh. A
                // null result leaves shapeMesh null, which ends in the error below.
                Mesh[]? meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                if (meshes != null)
                {
                    shapeMesh = new Mesh();
                    foreach (var m in meshes) shapeMesh.Append(m);
                }
            }
            else if (shapeGeom is Mesh m)
            {
                // Geometry that is not a SubD, Brep or Mesh matches none of these branches and
                // also reaches the error below.
                shapeMesh = m;
            }

            if (shapeMesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid shape input. Must be SubD, Mesh, or Brep.");
                return;
            }

            // 1. Interpolate spatial curve through user points
            Curve? spatialCurve;
            if (closed)
            {
                // The first point is appended again at the end before the periodic interpolation.
                // For example, 4 input points become a list of 5 that ends where it began.
                var pts = new List<Point3d>(points) { points[0] };
                spatialCurve = Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.ChordPeriodic);
            }
            else
            {
                // The open curve uses the default knot style of the interpolation call.
                spatialCurve = Curve.CreateInterpolatedCurve(points, 3);
            }

            if (spatialCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not interpolate curve from points.");
                return;
            }

            // 2. Run Project to Surface / Pull Curve
            double tolerance = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;
            // Model absolute tolerance is used when a document is active, and 0.001 otherwise. A
            // null result from the pull becomes the warning below rather than an error.
            Curve? pulledCurve = spatialCurve.PullToMesh(shapeMesh, tolerance);

            if (pulledCurve != null)
            {
                DA.SetData(0, pulledCurve);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to project curve onto shape.");
            }
        }
    }
}

using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace SubDMeshTools
{
    public enum BrushMode
    {
        Smooth,
        Inflate,
        Clay,
        Move,
        Drag,
        Nudge,
        Crease,
        Flatten,
        Scrape,
        Pinch,
        Paint,
        Subdivide,
        Simplify
    }

    /// <summary>
    /// Turns the mouse into strokes: a left-button press on the paint surface begins a stroke,
    /// each move while pressed applies a dab where the cursor hits it, and the release ends it.
    /// </summary>
    public abstract class SculptMouseCallback : MouseCallback
    {
        // Static, so the settings are shared by every sculpt session and the settings panel.
        public static double SavedInnerRadius = 1.0;
        public static double SavedOuterRadius = 2.0;
        public static double SavedStrength = 0.2;
        public static Color SavedSculptColor = Color.DarkGray;

        private bool _stroking;

        public BrushMode CurrentMode { get; set; }

        /// <summary>
        /// Where the cursor last hit the paint surface, for the conduit to draw the brush.
        /// </summary>
        public Point3d? LastHitPoint { get; private set; }

        public abstract void BeginStroke();
        public abstract void EndStroke();
        protected abstract Mesh? GetPaintSurface();
        protected abstract void ApplyBrush(RhinoDoc doc, Point3d center, bool reverse, Vector3d cameraDirection, BrushMode mode);

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton == MouseButtons.Left)
                _stroking = Dab(e, true);
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            if (_stroking)
                Dab(e, false);
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            if (!_stroking)
                return;
            _stroking = false;
            EndStroke();
        }

        // A dab lands where the ray through the cursor hits the paint surface; Ctrl reverses it.
        private bool Dab(MouseCallbackEventArgs e, bool beginStroke)
        {
            var viewport = e.View.ActiveViewport;
            Mesh? surface = GetPaintSurface();
            if (surface == null || !viewport.GetFrustumLine(e.ViewportPoint.X, e.ViewportPoint.Y, out Line line))
                return false;
            var ray = new Ray3d(line.From, line.To - line.From);
            double t = Intersection.MeshRay(surface, ray);
            if (t < 0)
                return false;

            Point3d center = ray.PointAt(t);
            LastHitPoint = center;
            if (beginStroke)
                BeginStroke();
            ApplyBrush(e.View.Document, center, e.CtrlKeyDown, viewport.CameraDirection, CurrentMode);
            e.Cancel = true;
            return true;
        }
    }
}

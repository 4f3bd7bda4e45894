using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace SubDMeshTools
{
    /// <summary>
    /// Draws the brush's outer and inner radius where the cursor last hit, facing the view.
    /// </summary>
    public class SculptDisplayConduit : DisplayConduit
    {
        private readonly SculptBrush _brush;

        public SculptDisplayConduit(SculptBrush brush)
        {
            _brush = brush;
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!(_brush.LastHitPoint is Point3d center))
                return;
            var plane = new Plane(center, e.Viewport.CameraDirection);
            e.Display.DrawCircle(new Circle(plane, SculptMouseCallback.SavedOuterRadius), Color.White);
            e.Display.DrawCircle(new Circle(plane, SculptMouseCallback.SavedInnerRadius), Color.Red);
        }
    }
}

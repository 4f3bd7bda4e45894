/*
 * Controls an interactive sculpt session in Rhino. SculptManager keeps the one active brush,
 * display conduit and settings panel in static fields: StartMode creates them, switches the brush
 * mode, or toggles the session off, and StopMode disables and clears all three. BaseBrushCommand
 * picks a target in this order: the first selected mesh or SubD, then the object sculpted last
 * (remembered by a static id), then a prompt. It then passes the target and its mode to StartMode.
 * Each subclass only fixes a command name and a BrushMode.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace SubDMeshTools
{
    public static class SculptManager
    {
        /// <summary>
        /// These three fields are set together in StartMode and cleared together in StopMode. A
        /// null brush means no session is running.
        /// </summary>
        public static SculptBrush? ActiveBrush;
        public static SculptDisplayConduit? ActiveConduit;
        public static SculptSettingsPanel? ActivePanel;

        public static void StartMode(RhinoDoc doc, RhinoObject targetObject, BrushMode mode)
        {
            // Running a brush command on another object ends the active session and starts a new
            // one on that object.
            if (ActiveBrush != null && ActiveBrush.GetTargetId() != targetObject.Id)
                StopMode();

            // When this point is reached with a brush still active, the brush is on the same
            // object. Running the same mode again ends the session, and a different mode only
            // changes the brush mode and keeps the conduit and panel.
            if (ActiveBrush != null)
            {
                // Toggle or change mode
                if (ActiveBrush.CurrentMode == mode)
                {
                    StopMode();
                    RhinoApp.WriteLine("Sculpt mode deactivated.");
                    return;
                }
                else
                {
                    ActiveBrush.CurrentMode = mode;
                    RhinoApp.WriteLine($"Sculpt mode changed to {mode}.");
                    return;
                }
            }

            ActiveBrush = new SculptBrush(targetObject);
            ActiveBrush.CurrentMode = mode;
            ActiveBrush.Enabled = true;

            // The conduit is given the brush it works from.
            ActiveConduit = new SculptDisplayConduit(ActiveBrush);
            ActiveConduit.Enabled = true;

            ActivePanel = new SculptSettingsPanel();
            ActivePanel.Show();

            RhinoApp.WriteLine($"Sculpt mode activated: {mode}. Press Esc or run the command again to exit.");

            // Also add Escape key handler
            RhinoApp.EscapeKeyPressed -= OnEscapeKeyPressed;
            // The handler is removed before it is added, so running StartMode repeatedly leaves it
            // attached only once.
            RhinoApp.EscapeKeyPressed += OnEscapeKeyPressed;
        }

        public static void StopMode()
        {
            // Each part is checked for null, so a call with no session running only detaches the
            // Escape handler and redraws.
            if (ActiveBrush != null)
            {
                ActiveBrush.Enabled = false;
                ActiveBrush = null;
            }
            if (ActiveConduit != null)
            {
                ActiveConduit.Enabled = false;
                ActiveConduit = null;
            }
            if (ActivePanel != null)
            {
                // The panel is closed only while it is still visible.
                if (ActivePanel.Visible)
                    ActivePanel.Close();
                ActivePanel = null;
            }

            RhinoApp.EscapeKeyPressed -= OnEscapeKeyPressed;
            // The redraw runs only when a document is active.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private static void OnEscapeKeyPressed(object? sender, EventArgs e)
        {
            StopMode();
            RhinoApp.WriteLine("Sculpt mode exited.");
        }
    }

    // Individual mode commands
    public abstract class BaseBrushCommand : Command
    {
        /// <summary>
        /// The field is static on the base class, so all brush commands share one remembered
        /// target.
        /// </summary>
        public static Guid ActiveSculptObjectId = Guid.Empty;
        public abstract BrushMode Mode { get; }

        protected override Result RunCommand(RhinoDoc doc, RunMode runMode)
        {
            RhinoObject? targetObj = null;

            // Check if mesh/subd is selected already
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                // The first selected mesh or SubD wins and replaces the remembered id.
                if (obj.Geometry is Mesh || obj.Geometry is SubD)
                {
                    targetObj = obj;
                    ActiveSculptObjectId = obj.Id;
                    break;
                }
            }

            // If it's still null, verify if we have a previously sculpted object
            if (targetObj == null && ActiveSculptObjectId != Guid.Empty)
            {
                var objFromId = doc.Objects.FindId(ActiveSculptObjectId);
                // FindId gives null for an object no longer in the document. The command then goes
                // on to prompt for a target.
                if (objFromId != null)
                {
                    targetObj = objFromId;
                }
            }

            // Otherwise prompt
            if (targetObj == null)
            {
                var go = new GetObject();
                go.SetCommandPrompt("Select a mesh or SubD to sculpt on");
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD;
                go.SubObjectSelect = false;
                go.Get();

                // Cancelling the prompt during a running session stops that session. Without a
                // session, the cancel result is returned unchanged.
                if (go.CommandResult() == Result.Cancel)
                {
                    if (SculptManager.ActiveBrush != null)
                    {
                        SculptManager.StopMode();
                        RhinoApp.WriteLine("Sculpt mode stopped.");
                        return Result.Cancel;
                    }
                    return go.CommandResult();
                }
                else if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                // The picked object becomes the remembered target for later brush commands.
                targetObj = go.Object(0).Object();
                if (targetObj != null)
                    ActiveSculptObjectId = targetObj.Id;
            }

            if (targetObj == null)
                return Result.Failure;

            // Deselect the target so sculpt highlights replace selection view
            targetObj.Select(false);
            doc.Views.Redraw();

            // Set appropriate initial settings for Paint
            if (Mode == BrushMode.Paint)
            {
                // Every run of the Paint command resets the saved sculpt colour to dark grey
                // before the session starts.
                SculptMouseCallback.SavedSculptColor = System.Drawing.Color.DarkGray;
            }

            // StartMode decides whether this run starts a session, changes its mode or ends it.
            SculptManager.StartMode(doc, targetObj, Mode);

            return Result.Success;
        }
    }

    public class SmoothBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "SmoothBrush";
        public override BrushMode Mode => BrushMode.Smooth;
    }

    public class InflateBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "InflateBrush";
        public override BrushMode Mode => BrushMode.Inflate;
    }

    public class ClayBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "ClayBrush";
        public override BrushMode Mode => BrushMode.Clay;
    }

    public class MoveBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "MoveBrush";
        public override BrushMode Mode => BrushMode.Move;
    }

    public class CreaseBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "CreaseBrush";
        public override BrushMode Mode => BrushMode.Crease;
    }

    public class FlattenBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "FlattenBrush";
        public override BrushMode Mode => BrushMode.Flatten;
    }

    public class PaintBrushCommand : BaseBrushCommand
    {
        public override string EnglishName => "PaintBrush";
        public override BrushMode Mode => BrushMode.Paint;
    }
}

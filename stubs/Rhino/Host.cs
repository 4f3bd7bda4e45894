// Plain stand-in for the Rhino host's API (application, document, commands, input, views, plug-ins):
// only the members that src/ calls, and what the host program and tests use to drive them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        // The command line's input lines; a prompt takes the next one.
        public static readonly BlockingCollection<string> CommandLine = new BlockingCollection<string>();

        public static event EventHandler? EscapeKeyPressed;

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void RaiseEscapeKeyPressed() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// The script is taken only as one registered command name, and echo is ignored, whereas
        /// Rhino runs a whole macro with its options.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (!Command.Registered.TryGetValue(script.Trim(), out var command) || RhinoDoc.ActiveDoc == null)
                return false;
            return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc? ActiveDoc { get; set; }

        public RhinoDoc()
        {
            Views = new ViewTable(this);
        }

        /// <summary>
        /// Both tolerances are fixed here, while Rhino reads them from the document's settings.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;
        public double ModelAngleToleranceRadians => Math.PI / 180;
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 4,
        Brep = 16,
        Mesh = 32,
        SubD = 0x40000000
    }

    public class RhinoObject
    {
        internal bool IsSelected;

        internal RhinoObject(GeometryBase geometry)
        {
            Geometry = geometry;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; internal set; }

        /// <summary>
        /// This returns 1 even when deselecting, whereas Rhino returns 0 for an object left
        /// unselected.
        /// </summary>
        public int Select(bool on)
        {
            IsSelected = on;
            return 1;
        }
    }

    /// <summary>
    /// The document's objects, in the order they were added; the host names them by that index.
    /// </summary>
    public class ObjectTable : List<RhinoObject>
    {
        public Guid Add(GeometryBase geometry)
        {
            Add(new RhinoObject(geometry.Duplicate()));
            return this[Count - 1].Id;
        }

        public RhinoObject? FindId(Guid id) => this.FirstOrDefault(o => o.Id == id);
        /// <summary>
        /// Both flags are ignored, while Rhino uses them to include lights and grips.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => this.Where(o => o.IsSelected).ToList();

        // The document keeps its own copy, as Rhino does.
        public bool Replace(Guid id, GeometryBase geometry)
        {
            var obj = FindId(id);
            if (obj == null)
                return false;
            obj.Geometry = geometry.Duplicate();
            return true;
        }
    }

    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc);
        }

        public RhinoView ActiveView { get; }

        // Runs every enabled display conduit.
        public void Redraw()
        {
            foreach (var conduit in DisplayConduit.EnabledConduits.ToList())
                conduit.DrawForeground(new DrawEventArgs(ActiveView.ActiveViewport));
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        internal ObjRef(RhinoObject obj) => _object = obj;
        public RhinoObject Object() => _object;
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>();

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Nothing,
        Object
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>
    /// Takes the command line's next line as the index of the object picked; an empty line, Esc
    /// or the end of input cancels.
    /// </summary>
    public class GetObject
    {
        private Result _result = Result.Cancel;
        private RhinoObject? _picked;

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// The value is stored but never read, so sub-object picking does not happen in this stub.
        /// </summary>
        public bool SubObjectSelect { get; set; }

        public void SetCommandPrompt(string prompt) => RhinoApp.WriteLine(prompt);

        public Input.GetResult Get()
        {
            var objects = RhinoDoc.ActiveDoc!.Objects;
            if (!RhinoApp.CommandLine.TryTake(out string? line, System.Threading.Timeout.Infinite) || line.Trim() == "" || line.Trim() == "Esc")
                return Input.GetResult.Cancel;
            _result = Result.Failure;
            if (int.TryParse(line, out int index) && index >= 0 && index < objects.Count && (GeometryFilter & TypeOf(objects[index].Geometry)) != 0)
            {
                _picked = objects[index];
                _result = Result.Success;
                return Input.GetResult.Object;
            }
            return Input.GetResult.Nothing;
        }

        private static ObjectType TypeOf(GeometryBase geometry) => geometry is Mesh ? ObjectType.Mesh : geometry is SubD ? ObjectType.SubD : geometry is Brep ? ObjectType.Brep : ObjectType.Curve;
        public Result CommandResult() => _result;
        /// <summary>
        /// The index is ignored and the single picked object is returned.
        /// </summary>
        public ObjRef Object(int index) => new ObjRef(_picked!);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        // Loads a plug-in assembly as Rhino and Grasshopper do: creates its plug-in class and
        // registers its commands by English name and its components by nickname.
        public static PlugIn Load(string path)
        {
            var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToList();
            foreach (var command in types.Where(typeof(Command).IsAssignableFrom).Select(Activator.CreateInstance).Cast<Command>())
                Command.Registered[command.EnglishName] = command;
            foreach (var component in types.Where(typeof(GH_Component).IsAssignableFrom).Select(Activator.CreateInstance).Cast<GH_Component>())
                GH_Component.Registered[component.NickName] = component;
            return (PlugIn)Activator.CreateInstance(types.Single(typeof(PlugIn).IsAssignableFrom));
        }
    }
}

namespace Rhino.UI
{
    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point point, bool ctrl)
        {
            View = view;
            ViewportPoint = point;
            CtrlKeyDown = ctrl;
        }

        public RhinoView View { get; }
        public Point ViewportPoint { get; }
        public bool CtrlKeyDown { get; }
        /// <summary>
        /// This is always the left button, whatever was pressed, while Rhino reports the real
        /// button.
        /// </summary>
        public MouseButtons MouseButton => MouseButtons.Left;
        /// <summary>
        /// Nothing reads Cancel after a callback runs, so setting it neither stops later callbacks
        /// nor suppresses default handling as it does in Rhino.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        internal static readonly List<MouseCallback> EnabledCallbacks = new List<MouseCallback>();

        public bool Enabled
        {
            get => EnabledCallbacks.Contains(this);
            set
            {
                EnabledCallbacks.Remove(this);
                if (value)
                    EnabledCallbacks.Add(this);
            }
        }

        protected internal virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    }
}

namespace Rhino.Display
{
    /// <summary>
    /// A parallel Top view: viewport point (x, y) is model point (x, y), looking down -Z.
    /// </summary>
    public class RhinoViewport
    {
        /// <summary>
        /// The camera is fixed here, while Rhino's camera direction follows the view.
        /// </summary>
        public Vector3d CameraDirection => new Vector3d(0, 0, -1);

        /// <summary>
        /// This always succeeds with a vertical line through the given point, whereas Rhino maps
        /// the screen point through the view's camera.
        /// </summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            worldLine = new Line(new Point3d(screenX, screenY, 1e4), new Point3d(screenX, screenY, -1e4));
            return true;
        }
    }

    /// <summary>
    /// Mouse events sent to the view reach the enabled mouse callbacks; the left button only.
    /// </summary>
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc) => Document = doc;

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        public void MouseDown(Point point, bool ctrl) => Send(point, ctrl, (c, e) => c.OnMouseDown(e));
        public void MouseMove(Point point, bool ctrl) => Send(point, ctrl, (c, e) => c.OnMouseMove(e));
        public void MouseUp(Point point, bool ctrl) => Send(point, ctrl, (c, e) => c.OnMouseUp(e));

        private void Send(Point point, bool ctrl, Action<MouseCallback, MouseCallbackEventArgs> send)
        {
            foreach (var callback in MouseCallback.EnabledCallbacks.ToList())
                send(callback, new MouseCallbackEventArgs(this, point, ctrl));
        }
    }

    /// <summary>
    /// Draws by writing what it draws on the command line.
    /// </summary>
    public class DisplayPipeline
    {
        public void DrawCircle(Circle circle, Color color) => RhinoApp.WriteLine(FormattableString.Invariant($"Circle at {circle.Center} radius {circle.Radius:0.###} ({color.Name})"));
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport) => Viewport = viewport;

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set
            {
                EnabledConduits.Remove(this);
                if (value)
                    EnabledConduits.Add(this);
            }
        }

        protected internal virtual void DrawForeground(DrawEventArgs e) { }
    }
}

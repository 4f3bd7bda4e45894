// Plain stand-in for the Rhino host program: it loads the plug-in named by its argument, makes an
// active document with one view, and runs the command lines read from standard input, one a line,
// while a WinForms message loop keeps the plug-in's windows live.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
    internal static class Program
    {
        private static readonly RhinoDoc Doc = new RhinoDoc();

        [STAThread]
        private static void Main(string[] args)
        {
            PlugIn.Load(Path.GetFullPath(args[0]));
            RhinoDoc.ActiveDoc = Doc;

            // Standard input is read on its own thread; the lines reach the UI thread through the
            // command line's queue, where a prompt can also take them.
            new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                    RhinoApp.CommandLine.Add(line);
                RhinoApp.CommandLine.CompleteAdding();
            }) { IsBackground = true }.Start();

            var timer = new System.Windows.Forms.Timer { Interval = 10 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                while (RhinoApp.CommandLine.TryTake(out string? line))
                    Run(line);
                if (RhinoApp.CommandLine.IsCompleted)
                    Application.ExitThread();
                else
                    timer.Start();
            };
            timer.Start();
            Application.Run();
        }

        private static void Run(string line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            RhinoApp.WriteLine("> " + line);
            try
            {
                switch (words[0])
                {
                    case "Import":
                        Import(words[1], words.Length > 2 ? words[2] : "Mesh");
                        break;
                    case "Export":
                        Export(int.Parse(words[1]), words[2]);
                        break;
                    case "Select":
                        Doc.Objects[int.Parse(words[1])].Select(true);
                        RhinoApp.WriteLine($"Selected object {words[1]}");
                        break;
                    case "Stroke":
                        Stroke(words.Skip(1).ToList());
                        break;
                    case "Esc":
                        RhinoApp.RaiseEscapeKeyPressed();
                        break;
                    case "Solve":
                        Solve(GH_Component.Registered[words[1]], words.Skip(2).ToArray());
                        break;
                    default:
                        if (Command.Registered.TryGetValue(words[0], out var command))
                            RhinoApp.WriteLine($"{words[0]}: {command.Run(Doc)}");
                        else
                            RhinoApp.WriteLine($"Unknown command: {words[0]}");
                        break;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"{words[0]} failed: {ex.Message}");
            }
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static void Add(GeometryBase geometry)
        {
            Doc.Objects.Add(geometry);
            RhinoApp.WriteLine($"Added object {Doc.Objects.Count - 1}: {geometry.GetType().Name}");
        }

        // OBJ: "v x y z [r g b]" with colours from 0 to 1, and "f" with three or four corners.
        private static void Import(string path, string type)
        {
            var mesh = new Mesh();
            foreach (var words in File.ReadLines(path).Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length > 3))
            {
                if (words[0] == "v")
                {
                    var n = words.Skip(1).Select(Number).ToArray();
                    mesh.Vertices.Add(new Point3d(n[0], n[1], n[2]));
                    if (n.Length >= 6)
                        mesh.VertexColors.Add(Color.FromArgb((int)Math.Round(n[3] * 255), (int)Math.Round(n[4] * 255), (int)Math.Round(n[5] * 255)));
                }
                else if (words[0] == "f")
                {
                    var f = words.Skip(1).Select(w => int.Parse(w.Split('/')[0]) - 1).ToArray();
                    mesh.Faces.AddFace(f[0], f[1], f[2], f[f.Length - 1]);
                }
            }
            mesh.Normals.ComputeNormals();
            Add(type == "SubD" ? new SubD(mesh) : type == "Brep" ? new Brep(mesh) : (GeometryBase)mesh);
        }

        // A SubD is written as its control net, a Brep as its mesh and a curve as a polyline.
        private static void Export(int index, string path)
        {
            var geometry = Doc.Objects[index].Geometry;
            string V(Point3d p) => FormattableString.Invariant($"v {p.X} {p.Y} {p.Z}");
            var lines = new List<string>();
            if (geometry is Curve curve)
            {
                lines.AddRange(curve.Points.Select(V));
                lines.Add("l " + string.Join(" ", Enumerable.Range(1, curve.Points.Count)));
            }
            else
            {
                var mesh = geometry is SubD subd ? subd.ControlNet : geometry is Brep brep ? brep.Mesh : (Mesh)geometry;
                lines.AddRange(mesh.V.Select((p, i) => V(p) + (i < mesh.Colors.Count ? FormattableString.Invariant($" {mesh.Colors[i].R / 255.0:0.###} {mesh.Colors[i].G / 255.0:0.###} {mesh.Colors[i].B / 255.0:0.###}") : "")));
                lines.AddRange(mesh.F.Select(f => "f " + string.Join(" ", f.Corners.Select(c => c + 1))));
            }
            File.WriteAllLines(path, lines);
            RhinoApp.WriteLine($"Exported object {index} to {path}");
        }

        // "Stroke [ctrl] X,Y X,Y ...": the left button goes down at the first point, moves through
        // the others and comes up at the last.
        private static void Stroke(List<string> words)
        {
            bool ctrl = words[0] == "ctrl";
            var points = words.Skip(ctrl ? 1 : 0).Select(w => w.Split(',')).Select(p => new Point(int.Parse(p[0]), int.Parse(p[1]))).ToList();
            var view = Doc.Views.ActiveView;
            view.MouseDown(points[0], ctrl);
            foreach (var point in points.Skip(1))
                view.MouseMove(point, ctrl);
            view.MouseUp(points[points.Count - 1], ctrl);
            RhinoApp.WriteLine($"Stroked through {points.Count} points{(ctrl ? " with Ctrl" : "")}");
        }

        // One token an input: an object's index, x,y,z, points joined by ';', a number, true or
        // false, or - to leave the input unset.
        private static void Solve(GH_Component component, string[] tokens)
        {
            object? Parse(GH_Param param, string token)
            {
                if (token == "-")
                    return null;
                switch (param.Kind)
                {
                    case "Geometry":
                    case "Mesh":
                        return Doc.Objects[int.Parse(token)].Geometry;
                    case "Point":
                        var points = token.Split(';').Select(p => p.Split(',').Select(Number).ToArray()).Select(n => new Point3d(n[0], n[1], n[2])).ToList();
                        return param.Access == GH_ParamAccess.list ? points : (object)points[0];
                    case "Integer":
                        return int.Parse(token);
                    case "Boolean":
                        return bool.Parse(token);
                    default:
                        return Number(token);
                }
            }

            var outputs = component.Solve(component.Inputs.Select((p, i) => i < tokens.Length ? Parse(p, tokens[i]) : null).ToArray());
            foreach (var message in component.RuntimeMessages)
                RhinoApp.WriteLine($"{message.Key}: {message.Value}");
            foreach (var output in outputs.OfType<GeometryBase>())
                Add(output);
        }
    }
}

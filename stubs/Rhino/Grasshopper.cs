// Plain stand-in for the Grasshopper.Kernel API: only the members that src/ calls, and a way to
// solve a component from given inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list
    }

    public enum GH_RuntimeMessageLevel
    {
        Remark,
        Warning,
        Error
    }

    /// <summary>
    /// A registered parameter: its kind is the name of the method that added it, such as Point or Mesh.
    /// </summary>
    public class GH_Param
    {
        internal GH_Param(string kind, GH_ParamAccess access, object? defaultValue)
        {
            Kind = kind;
            Access = access;
            Default = defaultValue;
        }

        public string Kind { get; }
        public GH_ParamAccess Access { get; }
        public object? Default { get; }
    }

    public class GH_OutputParamManager
    {
        internal readonly List<GH_Param> Params = new List<GH_Param>();

        protected int Add(string kind, GH_ParamAccess access, object? defaultValue)
        {
            Params.Add(new GH_Param(kind, access, defaultValue));
            return Params.Count - 1;
        }

        /// <summary>
        /// Name, nickname and description are dropped here, while Grasshopper keeps them on the
        /// parameter.
        /// </summary>
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Curve", access, null);
        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", access, null);
    }

    public class GH_InputParamManager : GH_OutputParamManager
    {
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Geometry", access, null);
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", access, null);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add("Boolean", access, defaultValue);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add("Number", access, defaultValue);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add("Integer", access, defaultValue);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object? data);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly object?[] _inputs;
        internal readonly object?[] Outputs;

        internal GH_DataAccess(object?[] inputs, int outputCount)
        {
            _inputs = inputs;
            Outputs = new object?[outputCount];
        }

        public bool GetData<T>(int index, ref T destination)
        {
            // Only data that is already of type T is taken, with no conversion such as int to
            // double, which Grasshopper's casting would make.
            if (!(_inputs[index] is T value))
                return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (!(_inputs[index] is IEnumerable items))
                return false;
            // Items that are not of type T are silently dropped instead of being converted.
            list.AddRange(items.OfType<T>());
            return true;
        }

        public bool SetData(int index, object? data)
        {
            Outputs[index] = data;
            return true;
        }
    }

    public abstract class GH_Component
    {
        // The components of the loaded plug-ins, by nickname.
        public static readonly Dictionary<string, GH_Component> Registered = new Dictionary<string, GH_Component>();

        private readonly GH_InputParamManager _inputs = new GH_InputParamManager();
        private readonly GH_OutputParamManager _outputs = new GH_OutputParamManager();

        /// <summary>
        /// Only the nickname is kept, while Grasshopper also stores the name, description, category
        /// and subcategory.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            NickName = nickname;
            RegisterInputParams(_inputs);
            RegisterOutputParams(_outputs);
        }

        public string NickName { get; }
        public abstract Guid ComponentGuid { get; }
        public IReadOnlyList<GH_Param> Inputs => _inputs.Params;
        public List<KeyValuePair<GH_RuntimeMessageLevel, string>> RuntimeMessages { get; } = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        protected virtual Bitmap? Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => RuntimeMessages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        // Solves once; an input given as null takes its registered default.
        public object?[] Solve(params object?[] inputs)
        {
            RuntimeMessages.Clear();
            var access = new GH_DataAccess(Inputs.Select((p, i) => i < inputs.Length && inputs[i] != null ? inputs[i] : p.Default).ToArray(), _outputs.Params.Count);
            SolveInstance(access);
            return access.Outputs;
        }
    }
}

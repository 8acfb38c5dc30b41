// Stand-in for Grasshopper 8 (components and parameters), a CAD host's plug-in that is not
// rebuilt: a component solves its outputs from its inputs' data once per document solution.
using System;
using System.Collections.Generic;
using System.Text;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public partial class GH_ComponentParamServer
    {
        public GH_ComponentParamServer() { Input = new List<IGH_Param>(); Output = new List<IGH_Param>(); }
        public List<IGH_Param> Input { get; private set; }
        public List<IGH_Param> Output { get; private set; }
    }

    /// <summary>A component: input and output params, solved item by item in SolveInstance.</summary>
    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(Params.Input);
            RegisterOutputParams(Params.Output);
            foreach (IGH_Param input in Params.Input) ((IGH_ParamOwner)input).SetOwner(this, GH_ParamKind.input);
            foreach (IGH_Param output in Params.Output) ((IGH_ParamOwner)output).SetOwner(this, GH_ParamKind.output);
        }

        public GH_ComponentParamServer Params { get; private set; }
        public GH_IconDisplayMode IconDisplayMode { get; set; } = GH_IconDisplayMode.name;

        /// <summary>Names a new port: its name, nickname and description.</summary>
        protected static IGH_Param Port(IGH_Param port, string name, string nickname, string description)
        {
            port.Name = name; port.NickName = nickname; port.Description = description;
            return port;
        }

        /// <summary>
        /// Grasshopper passes a GH_InputParamManager here (and to RegisterOutputParams), not a
        /// plain list.
        /// </summary>
        protected abstract void RegisterInputParams(List<IGH_Param> inputs);

        /// <summary>How the last solution went: ran, or lacked data, and the message counts.</summary>
        public virtual string InstanceDescription
        {
            get
            {
                string[] numbers = { "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten" };
                string text = _runs == 0 ? "This component did not run because it lacked required data." : _runs == 1 ? "This component ran once." : "This component ran " + _runs + " times.";
                int warnings = RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count, errors = RuntimeMessages(GH_RuntimeMessageLevel.Error).Count;
                if (warnings > 0) text += Environment.NewLine + (warnings <= 10 ? numbers[warnings - 1] : warnings.ToString()) + (warnings == 1 ? " runtime warning." : " runtime warnings.");
                if (errors > 0) text += Environment.NewLine + (errors <= 10 ? numbers[errors - 1] : errors.ToString()) + (errors == 1 ? " runtime error." : " runtime errors.");
                return text;
            }
        }

        private int _runs;
        protected abstract void RegisterOutputParams(List<IGH_Param> outputs);

        /// <summary>Reads one item of each input at the index and returns the outputs, or null.</summary>
        protected abstract IGH_Goo[] SolveInstance(IGH_Goo[] inputs);

        public override void CreateAttributes() { Attributes = new GH_ComponentAttributes(this); }

        internal override void Solve()
        {
            ClearRuntimeMessages();
            _runs = 0;
            foreach (IGH_Param output in Params.Output) ((IGH_ParamOwner)output).SetData(new List<IGH_Goo>());
            if (Locked) return;
            int count = 0;
            foreach (IGH_Param input in Params.Input)
            {
                if (input.VolatileDataCount == 0)
                {
                    if (!input.Optional) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + input.NickName + " failed to collect data");
                    if (!input.Optional) return;
                }
                count = Math.Max(count, input.VolatileDataCount);
            }
            List<IGH_Goo>[] results = new List<IGH_Goo>[Params.Output.Count];
            for (int o = 0; o < results.Length; o++) results[o] = new List<IGH_Goo>();
            for (int index = 0; index < count; index++)
            {
                IGH_Goo[] items = new IGH_Goo[Params.Input.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    // Only the first branch is read, unlike Grasshopper, which matches data across
                    // all branches.
                    System.Collections.IList data = Params.Input[i].VolatileData.IsEmpty ? null : Params.Input[i].VolatileData.get_Branch(0);
                    items[i] = data == null || data.Count == 0 ? null : (IGH_Goo)data[Math.Min(index, data.Count - 1)];
                }
                IGH_Goo[] values = SolveInstance(items);
                _runs++;
                for (int o = 0; values != null && o < results.Length && o < values.Length; o++) results[o].Add(values[o]);
            }
            for (int o = 0; o < results.Length; o++) ((IGH_ParamOwner)Params.Output[o]).SetData(results[o]);
        }
    }

    internal interface IGH_ParamOwner
    {
        void SetOwner(IGH_Component owner, GH_ParamKind kind);
        void SetData(List<IGH_Goo> data);
    }

    /// <summary>A parameter of type T: its sources, local data and the data of the last solution.</summary>
    public abstract partial class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamOwner where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly GH_Structure<IGH_Goo> _data = new GH_Structure<IGH_Goo>();
        private GH_ParamKind _kind = GH_ParamKind.floating;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
            PersistentData = new List<T>();
            StateTags = new List<string>();
        }

        public GH_ParamAccess Access { get; set; }
        public GH_ParamKind Kind { get { return _kind; } }
        public bool Optional { get; set; }
        public int SourceCount { get { return _sources.Count; } }
        public IList<IGH_Param> Sources { get { return _sources; } }
        public IList<string> StateTags { get; private set; }
        public virtual string TypeName { get { return typeof(T).Name.StartsWith("GH_") ? typeof(T).Name.Substring(3) : typeof(T).Name; } }
        public IGH_Structure VolatileData { get { return _data; } }
        public int VolatileDataCount { get { return _data.DataCount; } }
        /// <summary>Values set on the parameter itself, used while it has no sources.</summary>
        public List<T> PersistentData { get; private set; }

        public void AddSource(IGH_Param source) { if (source != null && !_sources.Contains(source)) _sources.Add(source); }

        public override void CreateAttributes()
        {
            IGH_Component owner = _owner;
            Attributes = owner == null ? new GH_FloatingParamAttributes(this) : (IGH_Attributes)new GH_LinkedParamAttributes(this, owner.Attributes);
        }

        private IGH_Component _owner;

        void IGH_ParamOwner.SetOwner(IGH_Component owner, GH_ParamKind kind) { _owner = owner; _kind = kind; }
        void IGH_ParamOwner.SetData(List<IGH_Goo> data) { _data.Clear(); _data.AppendRange(data); }

        internal override void Solve()
        {
            ClearRuntimeMessages();
            if (_kind == GH_ParamKind.output) return;
            List<IGH_Goo> data = new List<IGH_Goo>();
            if (_sources.Count == 0) data.AddRange(PersistentData);
            else foreach (IGH_Param source in _sources) if (!source.VolatileData.IsEmpty) foreach (object item in source.VolatileData.get_Branch(0)) data.Add((IGH_Goo)item);
            _data.Clear();
            _data.AppendRange(data);
        }

        /// <summary>The first line of the data tooltip: what the parameter holds and where from.</summary>
        public virtual string InstanceDescription
        {
            get
            {
                int count = VolatileDataCount;
                if (SourceCount == 0)
                    return count == 1 ? "One locally defined value…" : count == 0 ? "Empty " + Name + " parameter" : count + " locally defined values…";
                string values = count == 1 ? "1 value" : count == 0 ? "No values" : count + " values";
                return values + " inherited from " + SourceCount + (SourceCount == 1 ? " source…" : " sources…");
            }
        }

        /// <summary>The header, then a numbered row a value (" 0. value"); past 12 values the first ten, an arrow and the last.</summary>
        public virtual string VolatileDataDescription()
        {
            StringBuilder text = new StringBuilder(InstanceDescription);
            if (_data.IsEmpty) return text.ToString();
            System.Collections.IList branch = _data.get_Branch(0);
            int total = branch.Count;
            int first = total > 12 ? 10 : total;
            int width = (first - 1).ToString().Length;
            for (int i = 0; i < first; i++) text.Append(Environment.NewLine).Append(i.ToString().PadLeft(width)).Append(". ").Append(Format((IGH_Goo)branch[i]));
            if (total > 12) text.Append(Environment.NewLine).Append("   ↓").Append(Environment.NewLine).Append(total - 1).Append(". ").Append(Format((IGH_Goo)branch[total - 1]));
            return text.ToString();
        }

        protected virtual string Format(IGH_Goo data) { return data == null ? "<null>" : data.ToString(); }
    }
}

namespace Grasshopper.Kernel.Data
{
    public partial interface IGH_Structure
    {
        bool IsEmpty { get; }
        int PathCount { get; }
        int DataCount { get; }
        System.Collections.IList get_Branch(int index);
    }

    /// <summary>The data of a parameter; the stand-in keeps one branch, path {0}.</summary>
    public partial class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        /// <summary>
        /// One branch only, unlike Grasshopper's GH_Structure, which holds any number of paths.
        /// </summary>
        private readonly List<T> _branch = new List<T>();

        public bool IsEmpty { get { return _branch.Count == 0; } }
        public int PathCount { get { return _branch.Count == 0 ? 0 : 1; } }
        public int DataCount { get { return _branch.Count; } }
        public System.Collections.IList get_Branch(int index) { return index == 0 ? _branch : null; }
        internal void Clear() { _branch.Clear(); }
        internal void AppendRange(IEnumerable<T> items) { _branch.AddRange(items); }
    }
}

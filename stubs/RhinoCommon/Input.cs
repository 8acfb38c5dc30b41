// Stand-in for Rhino 8's RhinoCommon (Rhino.Input, Rhino.Input.Custom): the CAD host is not
// rebuilt. A getter writes its prompt, its default and its options to the command line
// (RhinoApp.WriteLine) and reads the answer typed on the console: "x,y,z" for a point, an
// option's name, an empty line for the default; the end of the input cancels. There is no Rhino
// document, so GetObject has no object to pick and answers only options, the default or cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Option, Point, Object }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<KeyValuePair<string, string>> _options = new List<KeyValuePair<string, string>>();
        private string _prompt = string.Empty, _default;
        private int _option;

        // The setters stay out of line, as Rhino's own calls into its command line do, so a caller
        // compiled before a plug-in patches them still goes through them (Mono inlines small
        // methods otherwise).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCommandPrompt(string prompt) { _prompt = prompt ?? string.Empty; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCommandPromptDefault(string defaultValue) { _default = defaultValue; }

        /// <summary>Shown as "name=value"; returns the option's index, counted from 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AddOption(string englishOption, string englishOptionValue)
        {
            _options.Add(new KeyValuePair<string, string>(englishOption, englishOptionValue));
            return _options.Count;
        }

        public void ClearCommandOptions() { _options.Clear(); }

        public int OptionIndex() { return _option; }

        public void Dispose() { }

        /// <summary>
        /// Writes "prompt &lt;default&gt; ( name=value ... ):" and reads one reply: null at the
        /// end of the input, "" for Enter. A reply naming an option (case ignored) is taken as
        /// that option.
        /// </summary>
        protected string Ask(out GetResult answered)
        {
            string line = _prompt;
            if (!string.IsNullOrEmpty(_default)) line += " <" + _default + ">";
            if (_options.Count > 0)
            {
                line += " (";
                foreach (KeyValuePair<string, string> option in _options) line += " " + option.Key + "=" + option.Value;
                line += " )";
            }
            RhinoApp.WriteLine(line + ":");
            string reply = Console.In.ReadLine();
            reply = reply == null ? null : reply.Trim();
            answered = reply == null ? GetResult.Cancel : reply.Length == 0 ? GetResult.Nothing : GetResult.Object;
            for (int index = 0; answered == GetResult.Object && index < _options.Count; index++)
                if (string.Equals(reply, _options[index].Key, StringComparison.OrdinalIgnoreCase)) { _option = index + 1; answered = GetResult.Option; }
            return reply;
        }
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point;

        public GetResult Get()
        {
            while (true)
            {
                GetResult result;
                string reply = Ask(out result);
                if (result != GetResult.Object) return result;
                string[] parts = reply.Split(',');
                double x, y, z;
                if (parts.Length == 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    _point = new Point3d(x, y, z);
                    return GetResult.Point;
                }
                RhinoApp.WriteLine("Unknown command: " + reply);
            }
        }

        public Point3d Point() { return _point; }
    }

    public class GetObject : GetBaseClass
    {
        public GetResult Get()
        {
            while (true)
            {
                GetResult result;
                string reply = Ask(out result);
                if (result != GetResult.Object) return result;
                RhinoApp.WriteLine("Unknown command: " + reply);
            }
        }
    }
}

// Stand-in for Autodesk.AutoCAD.EditorInput: the command line's prompts and selections. Prompts
// are answered from the host's input (Host.cs describes the answer syntax); WriteMessage prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AutoCadStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Unlike AutoCAD's enum, this one has only these four values, so statuses such as Keyword
    /// cannot be returned or tested.
    /// </summary>
    public enum PromptStatus { OK = 5100, None = 5000, Error = -5001, Cancel = -5002 }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; } = "";
    }

    public sealed class PromptEntityResult : PromptResult
    {
        /// <summary>
        /// This stub has no PickedPoint, which AutoCAD's PromptEntityResult provides, so code that
        /// asks where the entity was picked cannot build against it.
        /// </summary>
        public ObjectId ObjectId { get; internal set; }
    }

    public sealed class PromptPointResult : PromptResult { public Point3d Value { get; internal set; } }

    public sealed class PromptIntegerResult : PromptResult { public int Value { get; internal set; } }

    public sealed class PromptSelectionResult
    {
        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; internal set; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToArray(); }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class Keyword
    {
        internal Keyword(string global, string local) { GlobalName = global; LocalName = local; }
        public string GlobalName { get; }
        public string LocalName { get; }
    }

    public sealed class KeywordCollection : List<Keyword>
    {
        public void Add(string globalName, string localName) => Add(new Keyword(globalName, localName));
        public string Default { get; set; }

        /// <summary>Global name of the keyword typed (its global or local name, or a unique start of one).</summary>
        internal string Match(string input)
        {
            var hit = this.Where(k => k.GlobalName.Equals(input, StringComparison.OrdinalIgnoreCase) || k.LocalName.Equals(input, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count == 0) hit = this.Where(k => k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return hit.Count == 1 ? hit[0].GlobalName : null;
        }

        internal string Display(string message) =>
            message + (Count > 0 ? " [" + string.Join("/", this.Select(k => k.LocalName)) + "]" : "") + (Default != null ? " <" + Default + ">" : "");
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal string Reject;
        internal readonly List<(Type Type, bool Exact)> Allowed = new List<(Type, bool)>();
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => Reject = message;
        /// <summary>
        /// This stub accepts an allowed class even when SetRejectMessage has not been called first,
        /// whereas AutoCAD throws in that case. It also falls back to "Invalid object." when no
        /// reject message is set.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects";
    }

    /// <summary>The command line of one document.</summary>
    public sealed class Editor
    {
        private readonly Document _doc;
        internal Editor(Document doc) { _doc = doc; }
        private Database Db => _doc.Database;

        public void WriteMessage(string message, params object[] parameter) =>
            Host.Current.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>The stand-in has no display; like AutoCAD it reports the regeneration.</summary>
        public void Regen() => WriteMessage("\nRegenerating model.");

        private static string Read(string prompt) => Host.Current.ReadAnswer(prompt);

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string s = Read(options.Message + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : "") + ": ");
            if (s == null) return new PromptResult { Status = PromptStatus.Cancel };
            if (!options.AllowSpaces && s.Contains(' ')) s = s.Substring(0, s.IndexOf(' '));
            if (s.Length == 0 && options.UseDefaultValue) s = options.DefaultValue;
            return new PromptResult { Status = PromptStatus.OK, StringResult = s };
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string s = Read(options.Keywords.Display(options.Message) + ": ");
                if (s == null) return new PromptResult { Status = PromptStatus.Cancel };
                s = s.Trim();
                if (s.Length == 0 && options.Keywords.Default != null) return new PromptResult { Status = PromptStatus.OK, StringResult = options.Keywords.Default };
                if (s.Length > 0 && options.Keywords.Match(s) is string k) return new PromptResult { Status = PromptStatus.OK, StringResult = k };
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string s = Read(options.Message + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : "") + ": ");
                if (s == null) return new PromptIntegerResult { Status = PromptStatus.Cancel };
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult { Status = PromptStatus.OK, Value = options.DefaultValue };
                    return new PromptIntegerResult { Status = PromptStatus.None };
                }
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) WriteMessage("\nRequires an integer value.");
                else if (v == 0 && !options.AllowZero) WriteMessage("\nValue must not be zero.");
                else if (v < 0 && !options.AllowNegative) WriteMessage("\nValue must be positive.");
                else return new PromptIntegerResult { Status = PromptStatus.OK, Value = v };
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string s = Read(options.Message + ": ");
                if (s == null) return new PromptPointResult { Status = PromptStatus.Cancel };
                if (s.Trim().Length == 0) return new PromptPointResult { Status = PromptStatus.None };
                if (Host.ParsePoint(s) is Point3d p) return new PromptPointResult { Status = PromptStatus.OK, Value = p };
                WriteMessage("\nInvalid point.");
            }
        }

        /// <summary>Picks one entity by its handle, or the topmost one of the current space whose extents hold a point.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string s = Read(options.Message + ": ");
                if (s == null) return new PromptEntityResult { Status = PromptStatus.Cancel };
                if (s.Trim().Length == 0) return new PromptEntityResult { Status = PromptStatus.None };
                var hit = Pick(s.Trim()).FirstOrDefault();
                if (hit == null) { WriteMessage("\nMissed, try again."); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Exact ? hit.GetType() == a.Type : a.Type.IsInstanceOfType(hit)))
                {
                    WriteMessage("\n" + (options.Reject ?? "Invalid object."));
                    continue;
                }
                return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = hit.ObjectId };
            }
        }

        /// <summary>Entities named by one token: a hex handle, ALL (the current space), or a point.</summary>
        private IEnumerable<Entity> Pick(string token)
        {
            var space = (BlockTableRecord)Db.Find(Db.CurrentSpaceId.Handle);
            if (token.Equals("ALL", StringComparison.OrdinalIgnoreCase)) return space.Entities;
            if (Host.ParsePoint(token) is Point3d p)
                return space.Entities.Reverse().Where(e =>
                {
                    try { var x = e.GeometricExtents; return p.X >= x.MinPoint.X && p.X <= x.MaxPoint.X && p.Y >= x.MinPoint.Y && p.Y <= x.MaxPoint.Y; }
                    catch { return false; }
                }).Take(1);
            return long.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && Db.Find(h) is Entity e && !e.IsErased
                ? new[] { e } : Enumerable.Empty<Entity>();
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

        /// <summary>Uses the pick-first set if the command allows it; otherwise reads tokens until an empty answer.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            if (Host.Current.UsePickSet && _doc.PickFirst.Count > 0)
            {
                var pre = _doc.PickFirst.ToList();
                _doc.PickFirst.Clear();
                return new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(pre) };
            }
            var ids = new List<ObjectId>();
            while (true)
            {
                string s = Read(options.MessageForAdding + ": ");
                if (s == null) return new PromptSelectionResult { Status = PromptStatus.Cancel };
                if (s.Trim().Length == 0) break;
                int before = ids.Count;
                foreach (var token in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    ids.AddRange(Pick(token).Select(e => e.ObjectId).Where(i => !ids.Contains(i)));
                WriteMessage("\n" + (ids.Count - before) + " found, " + ids.Count + " total");
            }
            return ids.Count > 0
                ? new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(ids) }
                : new PromptSelectionResult { Status = PromptStatus.Error };
        }

        public PromptSelectionResult SelectImplied() =>
            Host.Current.UsePickSet && _doc.PickFirst.Count > 0
                ? new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(_doc.PickFirst) }
                : new PromptSelectionResult { Status = PromptStatus.Error };

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _doc.PickFirst = selectedObjects.ToList();
    }
}

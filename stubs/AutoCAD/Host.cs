// Stand-in for the AutoCAD program itself: a console command line that loads a plug-in, registers
// its [CommandMethod] commands and runs them on the open documents.
//
// Start:  dotnet AutoCAD.dll <path-to-plugin.dll> [drawing ...]
//   The drawings (DrawingFile.cs) are opened in order and the last one is active; with none, an
//   empty Drawing1.dwg is active. Then one line per input:
//   - at the command prompt a line is split like AutoCAD's command line: a space or line end ends
//     each item, "(...)" is one LISP expression; the first item is the command and the following
//     ones answer its prompts. Leading "_", "." and "'" of a command name are ignored.
//   - a prompt takes the next item, or else the next whole line. "^C" or the end of input is Esc.
//     Points are "x,y" or "x,y,z"; an entity is its hex handle (from the drawing file) or a point
//     inside it; a selection takes handles, points or ALL per line and ends with an empty line.
//   - built-ins: SELECT (sets the pick-first set of the next command), OPEN <file>.
//   Unknown commands and LISP expressions (there is no LISP here) are reported, as AutoCAD would.
// Tests drive the same class in-process: new Host(input, output), LoadPlugin, OpenDrawing, Execute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadStandIn
{
    public sealed class Host
    {
        private static Host _current;
        private static readonly List<string> ProbeDirs = new List<string>();
        private static readonly Dictionary<string, Assembly> Plugins = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private readonly TextReader _in;
        private readonly TextWriter _out;
        private readonly LinkedList<string> _pending = new LinkedList<string>();
        private readonly List<string> _queued = new List<string>();
        private readonly Dictionary<string, (MethodInfo Method, CommandFlags Flags)> _commands = new Dictionary<string, (MethodInfo, CommandFlags)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(Document, Type), object> _instances = new Dictionary<(Document, Type), object>();
        private readonly Dictionary<string, object> _sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private bool _eof;

        static Host()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string file = new AssemblyName(e.Name).Name + ".dll";
                string hit = ProbeDirs.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists);
                return hit == null ? null : Assembly.LoadFrom(hit);
            };
        }

        public Host(TextReader input, TextWriter output)
        {
            _in = input;
            _out = output;
            _current = this;
            // On Windows %APPDATA% always exists; on Linux .NET returns "" for it while ~/.config is missing.
            string support = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "AutoCAD", "Support");
            Directory.CreateDirectory(support);
            _sysvars["ACAD"] = support;
        }

        /// <summary>The running host; code that needs one before any was made gets a silent one.</summary>
        public static Host Current => _current ?? new Host(TextReader.Null, TextWriter.Null);

        public DocumentCollection Documents { get; } = new DocumentCollection();
        internal bool UsePickSet { get; private set; }

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var host = new Host(Console.In, Console.Out);
            if (args.Length == 0) { Console.Error.WriteLine("usage: AutoCAD <plugin.dll> [drawing ...]"); return 2; }
            host.LoadPlugin(args[0]);
            foreach (string dwg in args.Skip(1)) host.OpenDrawing(dwg);
            host.Run();
            return 0;
        }

        /// <summary>Loads the plug-in, registers its commands and prints them. Returns how many there are.</summary>
        public int LoadPlugin(string path)
        {
            path = Path.GetFullPath(path);
            ProbeDirs.Add(Path.GetDirectoryName(path));
            if (!Plugins.TryGetValue(path, out Assembly asm))
#if NETFRAMEWORK
                Plugins[path] = asm = Assembly.LoadFrom(path);
#else
                Plugins[path] = asm = new PluginContext().LoadFromAssemblyPath(path);
#endif
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            int before = _commands.Count;
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
                {
                    if (_commands.ContainsKey(a.GlobalName)) Write("\nCommand " + a.GlobalName + " is already defined; the later one is ignored.");
                    else _commands[a.GlobalName] = (m, a.Flags);
                }
            Write("\nLoaded " + Path.GetFileName(path) + ": " + (_commands.Count - before) + " commands\n" + string.Join(" ", _commands.Keys.OrderBy(k => k, StringComparer.Ordinal)));
            if (Documents.MdiActiveDocument == null) Documents.AddNew();
            return _commands.Count - before;
        }

        public Document OpenDrawing(string path) => Documents.Open(path, false);

        /// <summary>Reads command lines until the input ends.</summary>
        public void Run()
        {
            while (true)
            {
                RunPending();
                Write("\nCommand: ");
                string line = _in.ReadLine();
                if (line == null) break;
                Write(line);
                Execute(line);
            }
            Write("\n");
            _out.Flush();
        }

        /// <summary>Runs one command line (a command and its answers, or a LISP expression), then what it queued.</summary>
        public void Execute(string line)
        {
            foreach (string item in Split(line).AsEnumerable().Reverse()) _pending.AddFirst(item);
            RunPending();
        }

        private void RunPending()
        {
            while (true)
            {
                FlushQueue();
                if (_pending.Count == 0) return;
                string item = _pending.First.Value;
                _pending.RemoveFirst();
                RunItem(item);
            }
        }

        private void FlushQueue()
        {
            for (int i = _queued.Count - 1; i >= 0; i--)
                foreach (string item in Split(_queued[i]).AsEnumerable().Reverse()) _pending.AddFirst(item);
            _queued.Clear();
        }

        private void RunItem(string item)
        {
            if (item.Trim().Length == 0) return;
            if (item.StartsWith("(")) { Write("\n; error: LISP expression not evaluated (the stand-in has no LISP): " + item); return; }
            string name = item.Trim().TrimStart('_', '.', '\'');
            var doc = Documents.MdiActiveDocument;
            if (name.Equals("SELECT", StringComparison.OrdinalIgnoreCase) && doc != null)
            {
                var r = doc.Editor.GetSelection();
                doc.PickFirst = r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? r.Value.GetObjectIds().ToList() : new List<ObjectId>();
                return;
            }
            if (name.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
            {
                string file = ReadAnswer("Enter name of drawing to open: ");
                try { if (file != null) OpenDrawing(file.Trim().Trim('"')); }
                catch (System.Exception ex) { Write("\n" + ex.Message + ": " + file); }
                return;
            }
            if (!_commands.TryGetValue(name, out var cmd)) { Write("\nUnknown command \"" + name.ToUpperInvariant() + "\".  Press F1 for help."); return; }
            RunCommand(name, cmd.Method, cmd.Flags, doc);
        }

        private void RunCommand(string name, MethodInfo method, CommandFlags flags, Document doc)
        {
            UsePickSet = (flags & CommandFlags.UsePickSet) != 0;
            try
            {
                object target = null;
                if (!method.IsStatic && !_instances.TryGetValue((doc, method.DeclaringType), out target))
                    _instances[(doc, method.DeclaringType)] = target = Activator.CreateInstance(method.DeclaringType, true);
                method.Invoke(target, null);
            }
            catch (System.Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Write("\nUnhandled exception in command " + name.ToUpperInvariant() + ": " + inner.GetType().FullName + ": " + inner.Message);
            }
            finally
            {
                UsePickSet = false;
                if (doc != null) doc.PickFirst.Clear();
            }
        }

        internal void CloseDocument(Document doc)
        {
            Documents.Close(doc);
            foreach (var key in _instances.Keys.Where(k => k.Item1 == doc).ToList()) _instances.Remove(key);
        }

        internal void Queue(string text) => _queued.Add(text);

        internal void Write(string text) => _out.Write(text);

        /// <summary>Prints the prompt and returns the next item or line (null for Esc or end of input).</summary>
        internal string ReadAnswer(string prompt)
        {
            Write("\n" + prompt);
            string answer;
            if (_pending.Count > 0) { answer = _pending.First.Value; _pending.RemoveFirst(); }
            else if (_eof || (answer = _in.ReadLine()) == null) { _eof = true; Write("*Cancel*"); return null; }
            Write(answer);
            if (answer.Trim() == "^C") { Write(" *Cancel*"); return null; }
            return answer;
        }

        internal object GetSystemVariable(string name)
        {
            return _sysvars.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: unknown system variable " + name);
        }

        internal void SetSystemVariable(string name, object value)
        {
            if (!_sysvars.ContainsKey(name)) throw new ArgumentException("eInvalidInput: unknown system variable " + name);
            _sysvars[name] = value;
        }

        /// <summary>Splits command-line text into items: a space or line end ends one (an empty item is Enter); "(...)" is one item.</summary>
        internal static List<string> Split(string text)
        {
            var items = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '(' && cur.Length == 0)
                {
                    int depth = 0, j = i;
                    for (bool quoted = false; j < text.Length; j++)
                    {
                        if (quoted) { if (text[j] == '\\') j++; else if (text[j] == '"') quoted = false; }
                        else if (text[j] == '"') quoted = true;
                        else if (text[j] == '(') depth++;
                        else if (text[j] == ')' && --depth == 0) break;
                    }
                    items.Add(text.Substring(i, Math.Min(j, text.Length - 1) - i + 1));
                    i = j; // a separator right after the expression only ends it
                    if (i + 1 < text.Length && " \r\n".IndexOf(text[i + 1]) >= 0 && text[++i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    continue;
                }
                if (c == ' ' || c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    items.Add(cur.ToString());
                    cur.Clear();
                }
                else cur.Append(c);
            }
            if (cur.Length > 0) items.Add(cur.ToString());
            return items;
        }

#if !NETFRAMEWORK
        /// <summary>
        /// The plug-in's load context. It takes WPF's managed assemblies (PresentationFramework,
        /// PresentationCore, WindowsBase, System.Xaml, ...) from the Windows desktop runtime package
        /// the build downloads (see the csproj), so command classes that name WPF types can be
        /// JIT-compiled on Linux; everything else, the stand-in included, comes from the default context.
        /// A context of its own is needed because .NET's shared framework has its own WindowsBase.
        /// </summary>
        private sealed class PluginContext : System.Runtime.Loader.AssemblyLoadContext
        {
            private static readonly string Wpf = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "WpfAssemblyDir")?.Value;

            public PluginContext() : base("plug-in") { }

            protected override Assembly Load(AssemblyName name)
            {
                string src = Wpf == null ? null : Path.Combine(Wpf, name.Name + ".dll");
                return src != null && File.Exists(src) ? LoadFromAssemblyPath(IlOnlyCopy(src)) : null;
            }

            /// <summary>
            /// The package holds ReadyToRun images built for Windows, which .NET on Linux refuses to load.
            /// A copy marked IL-only, without the native-code header and the native data directories,
            /// loads as plain IL. Copies are kept in the temp folder.
            /// </summary>
            private static string IlOnlyCopy(string src)
            {
                // The COFF machine of the copy is this process's own: .NET refuses an AMD64 image on Arm64.
                ushort machine = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? (ushort)0xAA64 : (ushort)0x8664;
                string dst = Path.Combine(Path.GetTempPath(), "AutoCAD-standin-wpf", Path.GetFileNameWithoutExtension(src) + "-" + new FileInfo(src).Length.ToString("x") + "-" + machine.ToString("x4") + ".dll");
                if (File.Exists(dst)) return dst;
                byte[] b = File.ReadAllBytes(src);
                int cor, opt;
                using (var pe = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(b)))
                {
                    cor = pe.PEHeaders.CorHeaderStartOffset;
                    opt = pe.PEHeaders.PEHeaderStartOffset;
                    BitConverter.GetBytes(machine).CopyTo(b, pe.PEHeaders.CoffHeaderStartOffset);
                    // The module initializers start WPF's native parts (C++/CLI, DirectWrite); they return at once instead.
                    var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                    foreach (var mh in md.GetTypeDefinition(System.Reflection.Metadata.Ecma335.MetadataTokens.TypeDefinitionHandle(1)).GetMethods())
                    {
                        var m = md.GetMethodDefinition(mh);
                        if (md.GetString(m.Name) == ".cctor" && m.RelativeVirtualAddress != 0 && pe.PEHeaders.TryGetDirectoryOffset(new System.Reflection.PortableExecutable.DirectoryEntry(m.RelativeVirtualAddress, 1), out int at))
                            b[at + ((b[at] & 3) == 2 ? 1 : 12)] = 0x2A; // ret
                    }
                }
                foreach (int dir in new[] { 0, 1, 3, 5, 9, 10, 12, 13 }) Array.Clear(b, opt + 112 + dir * 8, 8); // PE32+ data directories: exports, imports, exceptions, relocations, TLS, load config, IAT, delay imports
                BitConverter.GetBytes((BitConverter.ToInt32(b, cor + 16) & ~4) | 1).CopyTo(b, cor + 16); // flags: IL-only, not an IL library
                Array.Clear(b, cor + 64, 8); // no ReadyToRun header
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string tmp = dst + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(tmp, b);
                try { File.Move(tmp, dst); } catch (IOException) { File.Delete(tmp); }
                return dst;
            }
        }
#endif

        internal static Point3d? ParsePoint(string s)
        {
            var parts = s.Trim().Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return null;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            return new Point3d(v[0], v[1], v[2]);
        }
    }
}

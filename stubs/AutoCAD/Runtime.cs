// Stand-in for Autodesk.AutoCAD.Runtime (command registration attributes) and
// Autodesk.AutoCAD.Windows: only what the plug-in names.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>How a command runs. Modal is the default; the others can be combined.</summary>
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 2,
        Session = 0x200000,
    }

    /// <summary>Marks a method as the command typed as GlobalName (case-insensitive).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The host's main window; the console host has no window handle.</summary>
    public sealed class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}

// Stands in for AutoCAD's Autodesk.AutoCAD.Runtime: what a plug-in declares to be loaded
// (IExtensionApplication, [CommandMethod]), AutoCAD's own exception and its run-time classes.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The class AutoCAD calls when it loads and unloads a plug-in.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>How a command runs: Session commands run in the application's context, without a document lock.</summary>
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Session = 0x200000,
    }

    /// <summary>Marks a method as a command; GlobalName is what a person types.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>The reasons AutoCAD gives for refusing a call.</summary>
    public enum ErrorStatus
    {
        NotApplicable,
        InvalidInput,
        KeyNotFound,
        DuplicateRecordName,
        NullObjectId,
        UnknownHandle,
        WasErased,
        WrongDatabase,
        InvalidExtents,
        FileNotFound,
        NotImplementedYet,
        LockViolation,
        AlreadyInDb,
        NoDatabase,
        UndefinedLineType,
        InvalidDxfCode,
    }

    /// <summary>AutoCAD's own exception: the message is the status's name, as "eKeyNotFound".</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : this(errorStatus, "e" + errorStatus) { }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>The run-time class of an object: its .NET name and its DXF name (LINE, LWPOLYLINE …).</summary>
    public sealed class RXClass
    {
        static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        RXClass(string dxfName) { DxfName = dxfName; }

        public string DxfName { get; }

        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (Classes.TryGetValue(type, out var c)) return c;
                // The DXF name sits on the type, where the drawing's classes declare it.
                var dxf = (DxfNameAttribute)Attribute.GetCustomAttribute(type, typeof(DxfNameAttribute));
                c = new RXClass(dxf?.Name ?? type.Name.ToUpperInvariant());
                Classes[type] = c;
                return c;
            }
        }
    }

    /// <summary>The base of AutoCAD's objects.</summary>
    public abstract class RXObject
    {
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    /// <summary>The DXF name of a drawing class, where it is not its own name in upper case.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    sealed class DxfNameAttribute : Attribute
    {
        public DxfNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

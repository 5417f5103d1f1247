// STAND-IN for RhinoCommon (Rhino 8), which no package registry serves and which cannot run here.
// It holds only the members the plug-in calls, under RhinoCommon's real names and signatures, over
// an in-memory document. A host (stubs/RhinoCommandLine) drives it the way Rhino does: it creates
// Eto's Application on its UI thread, raises Idle and types commands.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>The application: command-line output, UI-thread marshalling, Idle and scripts.</summary>
    public static class RhinoApp
    {
        /// <summary>Raised by the host whenever its UI thread goes idle.</summary>
        public static event EventHandler Idle;

        /// <summary>Stand-in only: the host's UI loop calls this when it goes idle.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Writes a line to the command line (stdout).</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the delegate on the host's UI thread, or inline when no host runs one.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) =>
            Eto.Forms.Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));

        /// <summary>No native main window exists here.</summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        /// <summary>Runs a command by its English name (leading '_' or '-' ignored).</summary>
        public static bool RunScript(string script, bool echo) =>
            Command.Run(script.Trim().TrimStart('_', '-')) == Result.Success;
    }

    /// <summary>An in-memory model: objects, layers and the document events.</summary>
    public sealed class RhinoDoc
    {
        private RhinoDoc() { Objects = new ObjectTable(this); }

        public static RhinoDoc ActiveDoc { get; set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();

        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        /// <summary>Makes a new document, makes it the active one and raises EndOpenDocument.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs { Document = doc });
            return doc;
        }

        internal void OnDeleted(RhinoObject obj) =>
            DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs { ObjectId = obj.Id, TheObject = obj });

        internal void OnSelection(bool select) =>
            (select ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs { Document = this });

        internal void OnDeselectAll() =>
            DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs { Document = this });
    }

    public class DocumentEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs { }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public static Plane WorldXY => new Plane();
    }

    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectType { None = 0, Point = 1 }

    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();
        public int LayerIndex { get; set; }
        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
        public bool SetUserString(string key, string value) { _userStrings[key] = value; return true; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }
        internal bool Selected;
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; } = new ObjectAttributes();
        /// <summary>The attributes live on the object itself here, so there is nothing to copy back.</summary>
        public bool CommitChanges() => true;
    }

    public class Layer
    {
        public string Name { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        public Guid ObjectId { get; internal set; }
        public RhinoObject TheObject { get; internal set; }
    }

    public class RhinoObjectSelectionEventArgs : DocumentEventArgs { }

    public class RhinoDeselectAllObjectsEventArgs : DocumentEventArgs { }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;

        public Guid AddPoint(Point3d point)
        {
            var obj = new RhinoObject(new Point(point));
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj is null) return false;
            _objects.Remove(obj);
            _doc.OnDeleted(obj);
            return true;
        }

        public bool Select(Guid objectId, bool select)
        {
            var obj = FindId(objectId);
            if (obj is null) return false;
            obj.Selected = select;
            _doc.OnSelection(select);
            return true;
        }

        public int UnselectAll()
        {
            var selected = _objects.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            _doc.OnDeselectAll();
            return selected.Count;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _objects.Where(o => o.Selected).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default" } };
        public Layer this[int index] => _layers[index];
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    /// <summary>A command, found by its English name once its plug-in is loaded.</summary>
    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        public abstract string EnglishName { get; }
        /// <summary>Like Rhino for a command with no Guid attribute: an id for this session.</summary>
        public virtual Guid Id { get; } = Guid.NewGuid();
        public static Result LastCommandResult { get; private set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        private static Command Find(string name) =>
            Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));

        public static Guid LookupCommandId(string name, bool searchForEnglishName) => Find(name)?.Id ?? Guid.Empty;

        internal static Result Run(string name)
        {
            var command = Find(name);
            if (command is null) RhinoApp.WriteLine("Unknown command: " + name);
            LastCommandResult = command?.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive) ?? Result.UnknownCommand;
            return LastCommandResult;
        }
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>Prompts on the command line and takes the next line the user types.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            Console.Write(prompt + ": ");
            var line = Console.ReadLine();
            if (line is null || (line.Length == 0 && !acceptNothing)) return Result.Cancel;
            outputString = line;
            return Result.Success;
        }
    }
}

namespace Rhino.UI
{
    /// <summary>Registered panels; a panel is created the first time it is opened.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Types = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> Open = new Dictionary<Guid, object>();

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon) =>
            Types[panelType.GUID] = panelType;

        public static void OpenPanel(Guid panelId)
        {
            if (Types.TryGetValue(panelId, out var type) && !Open.ContainsKey(panelId))
                Open[panelId] = Activator.CreateInstance(type);
        }

        public static void ClosePanel(Guid panelId) => Open.Remove(panelId);

        public static bool IsPanelVisible(Guid panelId) => Open.ContainsKey(panelId);
    }

    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow { get; } = new Eto.Forms.Form();
    }
}

namespace Rhino.PlugIns
{
    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2, NotRhinoPlugIn = 3 }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Loads the assembly, creates its PlugIn and Command subclasses and calls OnLoad.
        /// A file that is no plug-in answers an error result.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            try
            {
                var assembly = Assembly.LoadFrom(path);
                var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
                var type = types.FirstOrDefault(t => t.IsSubclassOf(typeof(PlugIn)));
                if (type is null) return LoadPlugInResult.NotRhinoPlugIn;
                var plugIn = (PlugIn)Activator.CreateInstance(type);
                Command.Registered.AddRange(types.Where(t => t.IsSubclassOf(typeof(Command))).Select(t => (Command)Activator.CreateInstance(t)));
                string message = "";
                if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
                {
                    RhinoApp.WriteLine($"Plug-in {path}: {message}");
                    return LoadPlugInResult.ErrorUnknown;
                }
                plugInId = new Guid(assembly.GetCustomAttribute<GuidAttribute>()?.Value ?? type.GUID.ToString());
                return LoadPlugInResult.Success;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"Plug-in {path}: {e.Message}");
                return LoadPlugInResult.ErrorUnknown;
            }
        }
    }
}

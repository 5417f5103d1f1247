// STAND-IN for Grasshopper's SDK (Grasshopper.dll, shipped inside Rhino 8), which no package registry
// serves and which cannot run here. It holds only what the plug-in's GhInProcess calls, under the
// SDK's real names.
//
// A user object (*.ghuser in Folders.DefaultUserObjectFolder) is, for this stand-in, a small text
// file of "key: value" lines ('#' starts a comment):
//   name: Grid Points
//   category: Veldetix
//   subcategory: Layout
//   description: three points along X
//   output: P 0,0,0; 1,0,0; 2,0,0
// Each "output" line is one output parameter: its nickname, then the points (x,y,z; separated by
// ';') that the object gives when its document is solved.
using System.Globalization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Folders
    {
        public static string DefaultUserObjectFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "UserObjects");
    }
}

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Description { get; set; }
    }

    public class GH_UserObject
    {
        private readonly List<(string NickName, List<Point3d> Points)> _outputs = new List<(string, List<Point3d>)>();

        public GH_UserObject(string source_file)
        {
            Path = source_file;
            foreach (var raw in File.ReadAllLines(source_file))
            {
                var line = raw.Trim();
                int colon = line.IndexOf(':');
                if (line.StartsWith("#") || colon < 0) continue;
                var value = line.Substring(colon + 1).Trim();
                switch (line.Substring(0, colon).Trim().ToLowerInvariant())
                {
                    case "name": Description.Name = value; break;
                    case "category": Description.Category = value; break;
                    case "subcategory": Description.SubCategory = value; break;
                    case "description": Description.Description = value; break;
                    case "output":
                        var parts = value.Split(new[] { ' ' }, 2);
                        var points = (parts.Length > 1 ? parts[1] : "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray())
                            .Select(c => new Point3d(c[0], c[1], c[2])).ToList();
                        _outputs.Add((parts[0], points));
                        break;
                }
            }
        }

        public string Path { get; set; }
        public GH_InstanceDescription Description { get; set; } = new GH_InstanceDescription();

        public IGH_DocumentObject InstantiateObject() => new UserObjectComponent(_outputs);
    }

    public interface IGH_DocumentObject { }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public interface IGH_Param
    {
        string NickName { get; set; }
        IGH_Structure VolatileData { get; }
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public bool AddObject(IGH_DocumentObject docObject, bool update)
        {
            _objects.Add(docObject);
            return true;
        }

        /// <summary>Solves every object: each output of a user object then holds its points.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // Only UserObjectComponent objects are solved here, and expireAllObjects is ignored,
            // unlike Grasshopper, where NewSolution solves the whole document and first expires
            // every object when the flag is true.
            foreach (var component in _objects.OfType<UserObjectComponent>()) component.Solve();
        }
    }

    internal sealed class UserObjectComponent : IGH_Component
    {
        private readonly List<(string NickName, List<Point3d> Points)> _definition;

        public UserObjectComponent(List<(string NickName, List<Point3d> Points)> definition)
        {
            _definition = definition;
            foreach (var output in definition) Params.Output.Add(new Param { NickName = output.NickName });
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        public void Solve()
        {
            for (int i = 0; i < _definition.Count; i++)
            {
                var param = (Param)Params.Output[i];
                param.Data.Clear();
                param.Data.AddRange(_definition[i].Points.Select(p => new GH_Point(p)));
            }
        }
    }

    internal sealed class Param : IGH_Param, IGH_Structure
    {
        public readonly List<IGH_Goo> Data = new List<IGH_Goo>();
        public string NickName { get; set; }
        public IGH_Structure VolatileData => this;
        /// <summary>
        /// skipNulls is ignored in this stub, unlike Grasshopper, where true leaves null items out;
        /// Data here never holds nulls.
        /// </summary>
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => Data;
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo { }

    public class GH_Point : IGH_Goo, IGH_BakeAwareData
    {
        public GH_Point(Point3d value) { Value = value; }
        public Point3d Value { get; set; }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            // The att argument is ignored and every bake reports success in this stub, unlike
            // Grasshopper, which applies the given attributes to the baked object.
            obj_guid = doc.Objects.AddPoint(Value);
            return true;
        }
    }
}

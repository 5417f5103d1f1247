namespace Veldetix.Gh;

using Grasshopper.Kernel;

/// <summary>Esito di RunInstantiated: gli id degli oggetti bakati nel documento Rhino attivo.</summary>
public sealed record GhRunResult(List<Guid> Ids);

/// <summary>Grasshopper in-process: gli UserObject Veldetix della cartella utente di Grasshopper, istanziati, risolti e bakati.</summary>
public static class GhInProcess
{
    /// <summary>Categoria degli UserObject che diventano tool.</summary>
    public const string Category = "Veldetix";

    /// <summary>
    /// The folder is reread and every file is parsed on each enumeration, so files added or deleted
    /// between calls are seen. A missing folder gives an empty list.
    /// </summary>
    private static IEnumerable<GH_UserObject> VeldetixUserObjects()
    {
        var folder = Grasshopper.Folders.DefaultUserObjectFolder;
        if (!Directory.Exists(folder)) return Enumerable.Empty<GH_UserObject>();
        // The category match ignores case, but every .ghuser file is still parsed before it is
        // filtered.
        return Directory.GetFiles(folder, "*.ghuser").Select(f => new GH_UserObject(f))
            .Where(u => string.Equals(u.Description.Category, Category, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Gli UserObject di categoria Veldetix, ognuno con Name, SubCategory e Description.</summary>
    public static List<GH_InstanceDescription> ListVeldetixUserObjects() =>
        VeldetixUserObjects().Select(u => u.Description).ToList();

    /// <summary>
    /// Istanzia l'UserObject <paramref name="name"/> in un nuovo documento GH, imposta gli input
    /// nominati in <paramref name="inputs"/>, risolve e baka nel documento Rhino attivo gli output
    /// nominati in <paramref name="outputs"/> (tutti se la lista e' vuota); ogni oggetto bakato e'
    /// taggato AiCreated. Nome sconosciuto → KeyNotFoundException.
    /// </summary>
    public static GhRunResult RunInstantiated(string name, Dictionary<string, object> inputs, List<string> outputs)
    {
        // The name match is exact and case-sensitive. With duplicate names, the first file in
        // GetFiles order wins.
        var userObject = VeldetixUserObjects().FirstOrDefault(u => u.Description.Name == name)
            ?? throw new KeyNotFoundException($"UserObject GH sconosciuto: {name}");
        var component = userObject.InstantiateObject() as IGH_Component
            ?? throw new InvalidOperationException($"UserObject GH '{name}' non e' un componente");
        var definition = new GH_Document();
        definition.AddObject(component, false);
        // Inputs are matched by NickName. Keys that match no input are ignored, and inputs without
        // a key keep their own data.
        foreach (var input in component.Params.Input)
            if (inputs.TryGetValue(input.NickName, out var value)) ((dynamic)input).SetPersistentData(new[] { value });   // il solve azzera i dati volatili di un input non collegato
        definition.NewSolution(false);

        // The active document is checked only after the solve, so a missing document still costs a
        // solution.
        var doc = Rhino.RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("nessun RhinoDoc attivo");
        var ids = new List<Guid>();
        foreach (var output in component.Params.Output.Where(p => outputs.Count == 0 || outputs.Contains(p.NickName)))
            foreach (var goo in output.VolatileData.AllData(true))
                if (goo is IGH_BakeAwareData bakeable && bakeable.BakeGeometry(doc, null, out var id))
                {
                    // Only bakes that report success are tagged and returned.
                    Veldetix.Core.VeldetixContext.TagAiCreated(id);
                    ids.Add(id);
                }
        return new GhRunResult(ids);
    }
}

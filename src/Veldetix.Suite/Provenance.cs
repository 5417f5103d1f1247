namespace Veldetix.Perception;

/// <summary>Origine di un oggetto: chi l'ha creato e quanto l'AI puo' toccarlo.</summary>
public enum OriginTag
{
    /// <summary>Oggetto senza tag: fatto dall'operatore.</summary>
    HumanCreated,
    /// <summary>
    /// Tags are stored by member name and parsed back by name, case-sensitively. A renamed member
    /// makes old tags read as HumanCreated.
    /// </summary>
    AiCreated,
    Speculative,
    Frozen,
}

/// <summary>Esito di TouchPermissionPolicy.Check.</summary>
public enum TouchDecision
{
    Allowed,
    Denied,
    RequiresApproval,
}

/// <summary>
/// Sidecar di provenienza: l'origine vive SULL'OGGETTO come user string degli
/// attributi, committata nel documento, cosi' viaggia con il modello.
/// </summary>
public static class Provenance
{
    /// <summary>Chiave della user string che porta l'origine.</summary>
    public const string Key = "veldetix.origin";

    /// <summary>Origine dell'oggetto; senza tag (o oggetto assente) = HumanCreated.</summary>
    public static OriginTag Read(Rhino.RhinoDoc doc, Guid id) =>
        Enum.TryParse<OriginTag>(doc.Objects.FindId(id)?.Attributes.GetUserString(Key), out var tag)
            ? tag : OriginTag.HumanCreated;

    /// <summary>Scrive l'origine sull'oggetto e la committa nel documento.</summary>
    public static void Write(Rhino.RhinoDoc doc, Guid id, OriginTag tag)
    {
        var obj = doc.Objects.FindId(id);
        // An id with no object is a silent no-op.
        if (obj is null) return;
        obj.Attributes.SetUserString(Key, tag.ToString());
        // CommitChanges writes the changed attributes back into the document.
        obj.CommitChanges();
    }
}

namespace Veldetix.Ui;

/// <summary>The plug-in's icon, embedded as Veldetix.Resources.veldetix.ico.</summary>
public static class VeldetixIcon
{
    /// <summary>A new System.Drawing.Icon of the embedded resource.</summary>
    public static System.Drawing.Icon Icon()
    {
        using var stream = typeof(VeldetixIcon).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix.ico")
            ?? throw new InvalidOperationException("risorsa icona assente");
        return new System.Drawing.Icon(stream);
    }
}

/// <summary>The Obvomex palette that ObvomexPalette toggles: the promoted tools, by name.</summary>
[System.Runtime.InteropServices.Guid("0b7d2f64-8c1e-4f53-b6a9-71e3d5c2a948")]
public sealed class VeldetixPalettePanel : Eto.Forms.Panel
{
    /// <summary>The panel id registered with Rhino.UI.Panels.</summary>
    public static Guid PanelId => typeof(VeldetixPalettePanel).GUID;

    /// <summary>Lists the names of PromotionManager.All.</summary>
    public VeldetixPalettePanel()
    {
        Content = new Eto.Forms.Label
        {
            Text = string.Join("\n", Veldetix.Authoring.PromotionManager.All.Select(m => m.Name).OrderBy(n => n)),
        };
    }
}

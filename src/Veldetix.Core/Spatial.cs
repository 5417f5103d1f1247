namespace Veldetix.Spatial;

using Rhino.Geometry;

/// <summary>A work frame builders' planar math lives in.</summary>
public interface IFrame
{
    /// <summary>The plane the frame is anchored to.</summary>
    Plane Plane { get; }
}

/// <summary>A frame anchored to a Rhino plane.</summary>
public sealed class PlaneFrame : IFrame
{
    /// <summary>The identity frame: the one instance, compared by reference (VeldetixContext).</summary>
    public static readonly PlaneFrame WorldXY = new(Plane.WorldXY);

    /// <summary>Wraps <paramref name="plane"/>.</summary>
    public PlaneFrame(Plane plane) { Plane = plane; }

    /// <inheritdoc/>
    public Plane Plane { get; }
}

/// <summary>Geometry helpers.</summary>
public static class Geo
{
    /// <summary>The short name of a geometry's type, from RhinoCommon's own ObjectType.</summary>
    public static string TypeName(GeometryBase geometry) => geometry.ObjectType.ToString();
}

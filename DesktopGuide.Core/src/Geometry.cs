/*
 * Converts a point inside a captured frame's content area into a source pixel coordinate, and
 * checks a captured frame before use. Map validates its geometry, maps the point linearly from
 * ContentBounds into CropBounds, then scales it into Source. Failures throw SafetyException
 * instead of returning a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopGuide.Core;
public sealed record Geometry(Guid Id, Guid ScopeId, PhysicalRect Source, int ImageWidth, int ImageHeight, double Dpi, string MonitorId, Guid LocalTargetId, Bounds ContentBounds, Bounds CropBounds)
{
    public (int X, int Y) Map(double x, double y)
    {
        if (Source.Width <= 0 || Source.Height <= 0 || ImageWidth <= 0 || ImageHeight <= 0 || !double.IsFinite(Dpi) || Dpi <= 0) throw new SafetyException("Invalid capture geometry");
        ContentBounds.Validate(); CropBounds.Validate();
        // Edges count as inside; zero-width or zero-height content bounds are rejected here, so
        // the divisions below never divide by zero.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < ContentBounds.Left || x > ContentBounds.Right || y < ContentBounds.Top || y > ContentBounds.Bottom || ContentBounds.Left == ContentBounds.Right || ContentBounds.Top == ContentBounds.Bottom) throw new SafetyException("Point is invalid or in padding");
        double nx = CropBounds.Left + ((x - ContentBounds.Left) / (ContentBounds.Right - ContentBounds.Left) * (CropBounds.Right - CropBounds.Left));
        double ny = CropBounds.Top + ((y - ContentBounds.Top) / (ContentBounds.Bottom - ContentBounds.Top) * (CropBounds.Bottom - CropBounds.Top));
        // Scaling by Width - 1 sends 0 to Source.Left and 1 to the last pixel: with Left 100,
        // Width 1001 and nx 0.5, sx is 100 + 500 = 600; halves round away from zero.
        int sx = Source.Left + (int)Math.Round(nx * (Source.Width - 1), MidpointRounding.AwayFromZero);
        int sy = Source.Top + (int)Math.Round(ny * (Source.Height - 1), MidpointRounding.AwayFromZero);
        return (sx, sy);
    }
}
public sealed record ScreenFrame(Observation Observation, Geometry Geometry, byte[] Png, string PixelDigest)
{
    public IReadOnlyList<Bounds> PrivacyMasks { get; init; } = [];
    /// <summary>
    /// Mask edges count as inside; an empty mask list accepts every point.
    /// </summary>
    public void RequireUnmaskedPoint(double x, double y){ if(PrivacyMasks.Any(mask => x>=mask.Left&&x<=mask.Right&&y>=mask.Top&&y<=mask.Bottom)) throw new SafetyException("Input target is inside a privacy mask");}
    /// <summary>
    /// Any mismatch with Geometry, an empty PNG or one over 5,242,880 bytes, or a missing digest
    /// throws.
    /// </summary>
    public void Validate(){ if(!Observation.PrivacyFiltered || Observation.GeometryId != Geometry.Id || Observation.ScopeId != Geometry.ScopeId || Observation.ImageWidth != Geometry.ImageWidth || Observation.ImageHeight != Geometry.ImageHeight || Png.Length == 0 || Png.Length > 5_242_880 || string.IsNullOrEmpty(PixelDigest)) throw new SafetyException("Invalid or unfiltered observation"); }
}
public sealed record GuidedActionContext(GuidanceStep Step, ActionProposal Proposal);

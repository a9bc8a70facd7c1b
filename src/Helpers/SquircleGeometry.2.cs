using System.Windows;
using System.Windows.Media;

namespace WelriLor.Helpers;

/// <summary>
/// Creates a squircle (superellipse) geometry for rounded corners that have
/// a smoother equal curvature transition (like iOS app icons).
/// </summary>
public static class SquircleGeometry
{
    /// <summary>
    /// Creates a squircle path figure.
    /// </summary>
    /// <param name="width">Width of the squircle</param>
    /// <param name="height">Height of the squircle</param>
    /// <param name="cornerRadius">Base corner radius (squircle approximation)</param>
    /// <param name="sharpness">Higher = sharper corners (typical: 0.6). Lower = rounder.</param>
    public static Geometry Create(double width, double height, double cornerRadius, double sharpness = 0.6)
    {
        // The radius is capped at half the shorter side so adjacent corners never overlap. For
        // example, 100×40 with radius 30 gives r = 20.
        double r = Math.Min(cornerRadius, Math.Min(width, height) / 2);
        // Control points sit offset·r from each corner's ends along the edges. Sharpness 0 gives
        // 0.55, near the usual cubic quarter-circle constant. 0.6 gives 0.76, and 1 gives 0.9,
        // pulling the curve toward the square corner.
        double offset = 0.55 + (sharpness * 0.35); // Bezier control point offset factor

        var figure = new PathFigure { IsClosed = true, IsFilled = true };

        // Start at top-left after corner
        figure.StartPoint = new Point(r, 0);

        // Top edge
        figure.Segments.Add(new LineSegment(new Point(width - r, 0), isStroked: true));

        // Top-right corner (squircle)
        figure.Segments.Add(new BezierSegment(
            new Point(width - r + r * offset, 0),
            new Point(width, r - r * offset),
            new Point(width, r),
            isStroked: true));

        // Right edge
        figure.Segments.Add(new LineSegment(new Point(width, height - r), isStroked: true));

        // Bottom-right corner (squircle)
        figure.Segments.Add(new BezierSegment(
            new Point(width, height - r + r * offset),
            new Point(width - r + r * offset, height),
            new Point(width - r, height),
            isStroked: true));

        // Bottom edge
        figure.Segments.Add(new LineSegment(new Point(r, height), isStroked: true));

        // Bottom-left corner (squircle)
        figure.Segments.Add(new BezierSegment(
            new Point(r - r * offset, height),
            new Point(0, height - r + r * offset),
            new Point(0, height - r),
            isStroked: true));

        // Left edge
        figure.Segments.Add(new LineSegment(new Point(0, r), isStroked: true));

        // Top-left corner (squircle)
        figure.Segments.Add(new BezierSegment(
            new Point(0, r - r * offset),
            new Point(r - r * offset, 0),
            new Point(r, 0),
            isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Frozen geometry is read-only and can be shared across threads, and changing it later
        // throws.
        geometry.Freeze();
        return geometry;
    }
}

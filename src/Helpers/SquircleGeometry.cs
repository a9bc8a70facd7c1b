/*
 * Builds closed, filled, frozen rectangle outlines whose rounded corners are cubic Bezier curves
 * instead of circular arcs. Both methods clamp the radius and then walk the four edges clockwise
 * from the top, each as a straight line followed by a corner curve. They differ only in where the
 * figure starts.
 */
using System.Windows;
using System.Windows.Media;

namespace WelriLor.Helpers;

public static class SquircleGeometry
{
    /// <summary>
    /// The radius is clamped to half the shorter side. With width 100, height 36 and radius 14, r
    /// stays 14, but radius 30 becomes 18, so the left and right edges shrink to zero length and
    /// the shape is a capsule. Each corner's two control points sit control = r * curviness from
    /// its ends toward the corner. At 0 they coincide with the ends and the corner is a straight
    /// diagonal; at 1 both sit on the sharp corner point.
    /// </summary>
    public static PathGeometry Create(
        double width,
        double height,
        double cornerRadius = 14,
        double curviness = 0.5)
    {
        var halfWidth  = width / 2;
        var halfHeight = height / 2;
        var r          = Math.Min(cornerRadius, Math.Min(halfWidth, halfHeight));
        var control    = r * curviness;

        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = new Point(r, 0),
            IsClosed   = true,
            IsFilled   = true
        };

        // Top edge -> Top-right corner
        figure.Segments.Add(new LineSegment(new Point(width - r, 0), true));
        figure.Segments.Add(new BezierSegment(
            new Point(width - r + control, 0),
            new Point(width, r - control),
            new Point(width, r), true));

        // Right edge -> Bottom-right corner
        figure.Segments.Add(new LineSegment(new Point(width, height - r), true));
        figure.Segments.Add(new BezierSegment(
            new Point(width, height - r + control),
            new Point(width - r + control, height),
            new Point(width - r, height), true));

        // Bottom edge -> Bottom-left corner
        figure.Segments.Add(new LineSegment(new Point(r, height), true));
        figure.Segments.Add(new BezierSegment(
            new Point(r - control, height),
            new Point(0, height - r + control),
            new Point(0, height - r), true));

        // Left edge -> Top-left corner
        figure.Segments.Add(new LineSegment(new Point(0, r), true));
        figure.Segments.Add(new BezierSegment(
            new Point(0, r - control),
            new Point(r - control, 0),
            new Point(r, 0), true));

        geometry.Figures.Add(figure);
        // Freezing makes the geometry read-only, so callers can assign it to several properties
        // but cannot edit the returned object.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Produces the same outline as Create, but the figure begins at the middle of the top edge.
    /// The last corner still ends at (r, 0), so the closing edge covers the left half of the top
    /// edge, whereas in Create that closing edge has zero length.
    /// </summary>
    public static PathGeometry CreateMorphing(
        double width,
        double height,
        double cornerRadius = 14,
        double curviness = 0.5)
    {
        var halfWidth  = width / 2;
        var halfHeight = height / 2;
        var r          = Math.Min(cornerRadius, Math.Min(halfWidth, halfHeight));
        var control    = r * curviness;

        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = new Point(halfWidth, 0),
            IsClosed   = true,
            IsFilled   = true
        };

        // Top edge -> Top-right corner
        figure.Segments.Add(new LineSegment(new Point(width - r, 0), true));
        figure.Segments.Add(new BezierSegment(
            new Point(width - r + control, 0),
            new Point(width, r - control),
            new Point(width, r), true));

        // Right edge -> Bottom-right corner
        figure.Segments.Add(new LineSegment(new Point(width, height - r), true));
        figure.Segments.Add(new BezierSegment(
            new Point(width, height - r + control),
            new Point(width - r + control, height),
            new Point(width - r, height), true));

        // Bottom edge -> Bottom-left corner
        figure.Segments.Add(new LineSegment(new Point(r, height), true));
        figure.Segments.Add(new BezierSegment(
            new Point(r - control, height),
            new Point(0, height - r + control),
            new Point(0, height - r), true));

        // Left edge -> Top-left corner
        figure.Segments.Add(new LineSegment(new Point(0, r), true));
        figure.Segments.Add(new BezierSegment(
            new Point(0, r - control),
            new Point(r - control, 0),
            new Point(r, 0), true));

        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }
}

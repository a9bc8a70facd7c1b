/*
 * Plain data with no behaviour of its own: each instance pairs one card's Border and StylePreset
 * with its orbit angle, speed factor, offsets and dragging or animating flags.
 */
using System.Windows.Controls;
using WelriLor.Models;

namespace WelriLor.Views;

/// <summary>
/// One style card circling the station in SpaceView.
/// </summary>
public class OrbitItem
{
    public Border Element { get; set; } = null!;
    public StylePreset Style { get; set; } = null!;
    public double AngleOffset { get; set; }
    public double SpeedMult { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double LayerOffset { get; set; }
    public bool IsDragging { get; set; }
    public bool IsAnimating { get; set; }
}

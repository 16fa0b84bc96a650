using System.Windows;
using System.Windows.Media;

namespace BackupManager.UI.Controls;

/// <summary>
/// Procedural "neon racks" corridor backdrop for the Welcome screen.
///
/// A pink-lit data corridor runs toward a vanishing point: rack slabs line both
/// walls, each with a neon seam on its front lip and columns of LEDs, the floor
/// is crossed by neon lines, and rails converge on a glowing seam at the horizon,
/// all faded by fog with depth. Everything is computed in code, no bitmaps.
///
/// The whole part of `Travel` selects the LED pattern per rack slot and the
/// fractional part moves the racks and floor lines toward the viewer.
/// </summary>
public sealed class NeonCorridor : FrameworkElement
{
    /// <summary>
    /// Number of depth units after which the LED patterns repeat.
    /// </summary>
    public const int LoopSpans = 4;

    /// <summary>
    /// AffectsRender means every change of Travel redraws the whole corridor.
    /// </summary>
    public static readonly DependencyProperty TravelProperty =
        DependencyProperty.Register(nameof(Travel), typeof(double), typeof(NeonCorridor),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(NeonCorridor),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double Travel
    {
        get => (double)GetValue(TravelProperty);
        set => SetValue(TravelProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    // Perspective projection knobs.
    private const double HorizonRatio = 0.6;   // vanishing point height, fraction of the height
    /// <summary>
    /// Also the fog distance: Fog is 0 at this depth, so the farthest slot fades in from nothing as
    /// the offset grows.
    /// </summary>
    private const int Depth = 14;              // visible rack slots ahead
    private const double HalfWidth = 3.4;      // corridor half width in lateral units
    private const double CeilingAboveCamera = 1.4; // in floor-half-width units
    private const double RackLength = 0.82;    // depth units, leaves a shadow gap between racks

    /// <summary>
    /// Each pattern is a 7-bit mask with bit 0 as the LED nearest the floor.
    /// </summary>
    private const int LedRows = 7;

    // Bit masks of lit LED rows, cycled per rack slot as the corridor travels.
    private static readonly int[] LedPatterns = { 0b1011011, 0b0110110, 0b1101101, 0b0011011 };

    private static readonly double[] Sides = { -1.0, 1.0 };

    // Palette.
    private static readonly Color Neon = Color.FromRgb(0xE4, 0x11, 0x7B);
    private static readonly Color HotNeon = Color.FromRgb(0xFF, 0x4D, 0xA6);
    private static readonly Color Rack = Color.FromRgb(0x27, 0x10, 0x25);
    /// <summary>
    /// The stops are tied to HorizonRatio so that the brightest band sits on the horizon line.
    /// </summary>
    private static readonly Brush Sky = Frozen(new LinearGradientBrush(
        new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(0x0C, 0x0A, 0x12), 0.0),
            new GradientStop(Color.FromRgb(0x1D, 0x0A, 0x1B), HorizonRatio - 0.16),
            new GradientStop(Color.FromRgb(0x3C, 0x0E, 0x30), HorizonRatio),
            new GradientStop(Color.FromRgb(0x17, 0x0A, 0x17), 0.70),
            new GradientStop(Color.FromRgb(0x0B, 0x0A, 0x10), 1.0),
        },
        new Point(0.0, 0.0), new Point(0.0, 1.0)));

    /// <summary>
    /// Centre and origin are relative to the bounds, which puts the glow on the vanishing point.
    /// </summary>
    private static readonly Brush VanishingGlow = Frozen(new RadialGradientBrush(
        new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0x80, 0xE4, 0x11, 0x7B), 0.0),
            new GradientStop(Color.FromArgb(0x26, 0xE4, 0x11, 0x7B), 0.45),
            new GradientStop(Color.FromArgb(0x00, 0xE4, 0x11, 0x7B), 1.0),
        })
    {
        Center = new Point(0.5, HorizonRatio),
        GradientOrigin = new Point(0.5, HorizonRatio),
        RadiusX = 0.42,
        RadiusY = 0.50,
    });

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // A zero size is skipped before any projection; it would also make scale zero.
        if (width <= 0 || height <= 0) return;

        var bounds = new Rect(0, 0, width, height);
        // One rounded clip for the whole backdrop: the sky never fills a square
        // that the window has already rounded off above it.
        dc.PushClip(new RectangleGeometry(bounds, CornerRadius, CornerRadius));

        dc.DrawRectangle(Sky, null, bounds);
        dc.DrawRectangle(VanishingGlow, null, bounds);

        double horizon = height * HorizonRatio;
        double center = width / 2.0;
        // With height 600, horizon is 360 and scale is 216, so at depth 1 the floor meets the
        // walls at y 576, 734 px either side of centre.
        double scale = (height - horizon) * 0.90; // floor half width under the camera
        // Floor rather than truncation keeps the offset in [0, 1) for negative Travel: -0.25 gives
        // whole -1 and offset 0.75.
        double whole = System.Math.Floor(Travel);
        double offset = Travel - whole;
        int travelled = (int)whole;

        // Layers are drawn back to front: the horizon seam, racks, floor lines, then the rails on
        // top.
        DrawHorizon(dc, width, horizon);
        DrawRacks(dc, center, horizon, scale, offset, travelled);
        DrawFloor(dc, width, height, center, horizon, scale, offset);
        DrawEdges(dc, width, height, center, horizon);

        // Matches the PushClip above.
        dc.Pop();
    }

    private static void DrawHorizon(DrawingContext dc, double width, double horizon)
    {
        var fade = Frozen(new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(WithAlpha(HotNeon, 0), 0.0),
                new GradientStop(WithAlpha(HotNeon, 0.85), 0.5),
                new GradientStop(WithAlpha(HotNeon, 0), 1.0),
            },
            new Point(0.0, 0.0), new Point(1.0, 0.0)));
        // A one-pixel band centred on the horizon that fades out toward 10% and 90% of the width.
        dc.DrawRectangle(fade, null,
            new Rect(width * 0.1, horizon - 0.5, width * 0.8, 1.0));
    }

    private static void DrawRacks(DrawingContext dc, double center, double horizon, double scale,
        double offset, int travelled)
    {
        // Slots are drawn far to near so that nearer slabs cover farther ones.
        for (int slot = Depth; slot >= 1; slot--)
        {
            double near = slot - offset;
            double far = near + RackLength;
            // Only slot 1 can fall below 0.2, once the offset passes 0.8. This keeps scale / near
            // bounded.
            if (near < 0.2) continue; // too close to the camera to be worth drawing

            // Fog(7) is 0.5^1.6, about 0.33, so mid-corridor racks are already at a third of full
            // strength.
            double nearFog = Fog(near);

            // One projection per depth serves both walls:
            // x = center + side * scale * HalfWidth / depth, floor y = horizon +
            // scale / depth, ceiling y = horizon - scale * CeilingAboveCamera
            // / depth. `nearFog` fades the slab, seam and LEDs.
            double floorNear = horizon + scale / near;
            double ceilingNear = horizon - scale * CeilingAboveCamera / near;
            double floorFar = horizon + scale / far;
            double ceilingFar = horizon - scale * CeilingAboveCamera / far;

            // Adding travelled keeps the pattern with the rack. When Travel crosses an integer,
            // slot s-1 with travelled+1 picks the entry that slot s had.
            int pattern = LedPatterns[Modulo(slot + travelled, LedPatterns.Length)];

            var rackFill = Frozen(new SolidColorBrush(WithAlpha(Rack, 0.95 * nearFog)));
            // The width scales with 1 / near but stays within [0.5, 1.2]. At near 1 it is 1.2;
            // beyond near 2.4 it stays at 0.5.
            var seam = Frozen(new Pen(Frozen(new SolidColorBrush(WithAlpha(Neon, 0.7 * nearFog))),
                System.Math.Clamp(1.2 / near, 0.5, 1.2)));
            var ledBrush = Frozen(new SolidColorBrush(WithAlpha(HotNeon, nearFog)));
            double ledRadius = System.Math.Clamp(2.1 / near, 0.5, 2.1);

            foreach (double side in Sides)
            {
                double xNear = center + side * scale * HalfWidth / near;
                double xFar = center + side * scale * HalfWidth / far;

                // A quad from the near lip's floor up to its ceiling, across to the far edge and
                // back down; it is closed and filled.
                var rack = new StreamGeometry();
                using (var ctx = rack.Open())
                {
                    ctx.BeginFigure(new Point(xNear, floorNear), true, true);
                    ctx.LineTo(new Point(xNear, ceilingNear), false, false);
                    ctx.LineTo(new Point(xFar, ceilingFar), false, false);
                    ctx.LineTo(new Point(xFar, floorFar), false, false);
                }
                rack.Freeze();
                dc.DrawGeometry(rackFill, null, rack);

                // Seam down the rack's front lip.
                dc.DrawLine(seam, new Point(xNear, floorNear), new Point(xNear, ceilingNear));

                // LED column close to the front lip.
                DrawLeds(dc, ledBrush, ledRadius, pattern, 0.14, xNear, xFar, floorNear, floorFar, ceilingNear, ceilingFar);
                // LED column further along the slab, with the pattern rotated.
                DrawLeds(dc, ledBrush, ledRadius, pattern >> 2 | pattern << (LedRows - 2), 0.55,
                    xNear, xFar, floorNear, floorFar, ceilingNear, ceilingFar);
            }
        }
    }

    private static void DrawLeds(DrawingContext dc, Brush led, double radius, int pattern,
        double along, double xNear, double xFar, double floorNear, double floorFar,
        double ceilingNear, double ceilingFar)
    {
        double x = xNear + (xFar - xNear) * along;
        double floorY = floorNear + (floorFar - floorNear) * along;
        double ceilingY = ceilingNear + (ceilingFar - ceilingNear) * along;

        for (int row = 0; row < LedRows; row++)
        {
            if ((pattern & (1 << row)) == 0) continue;
            // Rows sit at (row + 1) / 8 of the slab height, so no LED touches the floor or the
            // ceiling.
            double y = floorY + (ceilingY - floorY) * (row + 1) / (LedRows + 1);
            dc.DrawEllipse(led, null, new Point(x, y), radius, radius);
        }
    }

    private static void DrawFloor(DrawingContext dc, double width, double height,
        double center, double horizon, double scale, double offset)
    {
        // Cross-passage lines arrive with the racks; lines below the view are skipped.
        for (int slot = 1; slot <= Depth; slot++)
        {
            double depth = slot - offset;
            if (depth < 0.2) continue;
            double v = horizon + scale / depth;
            // The 2 px margin still draws a line that sits just at the bottom edge.
            if (v > height + 2) continue;
            double half = scale * HalfWidth / depth;
            double alpha = 0.85 * Fog(depth);
            var pen = Frozen(new Pen(Frozen(new SolidColorBrush(WithAlpha(Neon, alpha))),
                System.Math.Clamp(1.5 / depth, 0.5, 1.5)));
            dc.DrawLine(pen, new Point(System.Math.Max(0, center - half), v),
                new Point(System.Math.Min(width, center + half), v));
        }

        // Converging floor lines vanishing into the glow.
        var rail = Frozen(new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(WithAlpha(Neon, 0.0), 0.0),
                new GradientStop(WithAlpha(Neon, 0.35), 0.35),
                new GradientStop(WithAlpha(Neon, 0.8), 1.0),
            },
            new Point(0, horizon), new Point(0, height)) { MappingMode = BrushMappingMode.Absolute });
        // Absolute mapping ties the fade to the horizon-to-bottom span for every rail, whatever
        // its own bounding box.
        var edgePen = Frozen(new Pen(rail, 1.0));

        double bottomHalf = height - horizon;
        // The seven rails end at whole multiples of the horizon-to-bottom distance. The outer ones
        // land beyond the sides and are clipped.
        for (int side = -3; side <= 3; side++)
            dc.DrawLine(edgePen, new Point(center, horizon),
                new Point(center + side * bottomHalf, height));
    }

    private static void DrawEdges(DrawingContext dc, double width, double height,
        double center, double horizon)
    {
        // Wall rails run from the vanishing point down to the bottom edge,
        // ceiling rails from the vanishing point up to the top edge.
        var floorRail = Frozen(new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(WithAlpha(HotNeon, 0.0), 0.0),
                new GradientStop(WithAlpha(HotNeon, 0.9), 1.0),
            },
            new Point(0, horizon), new Point(0, height)) { MappingMode = BrushMappingMode.Absolute });
        var ceilingRail = Frozen(new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(WithAlpha(HotNeon, 0.0), 0.0),
                new GradientStop(WithAlpha(HotNeon, 0.7), 1.0),
            },
            new Point(0, horizon), new Point(0, 0)) { MappingMode = BrushMappingMode.Absolute });

        var wallPen = Frozen(new Pen(floorRail, 1.3));
        var ceilingPen = Frozen(new Pen(ceilingRail, 1.1));

        // On this projection the floor offset is HalfWidth * (y - horizon), independent of scale.
        // The ceiling offset is HalfWidth * (horizon - y) / CeilingAboveCamera, so these rails
        // line up with the rack corners.
        double floorHalf = HalfWidth * (height - horizon);
        double ceilingHalf = HalfWidth * horizon / CeilingAboveCamera;
        foreach (double side in Sides)
        {
            dc.DrawLine(wallPen, new Point(center, horizon),
                new Point(center + side * floorHalf, height));
            dc.DrawLine(ceilingPen, new Point(center, horizon),
                new Point(center + side * ceilingHalf, 0));
        }
    }

    /// <summary>Neon dies with distance; this is what makes the far end a glow, not a crawl of dots.</summary>
    private static double Fog(double depth) => System.Math.Pow(System.Math.Clamp(1.0 - depth / Depth, 0.0, 1.0), 1.6);

    /// <summary>
    /// C# % keeps the sign of the dividend; this maps -3 with divisor 4 to 1, not -3.
    /// </summary>
    private static int Modulo(int value, int divisor) => ((value % divisor) + divisor) % divisor;

    /// <summary>
    /// Clamping before the byte cast keeps alpha products from wrapping.
    /// </summary>
    private static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)System.Math.Round(System.Math.Clamp(alpha, 0.0, 1.0) * 255), color.R, color.G, color.B);

    /// <summary>
    /// Frozen brushes and pens can be shared across renders and instances without change tracking.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}

/*
 * Draws a ring of clickable wedge-shaped slices around a central hub and tracks which slice the
 * pointer is over. SetSlices stores the slice list, resets hover state and rebuilds the canvas.
 * BuildWheel creates one shape and one label stack per slice, kept in four parallel lists that
 * share the slice's index. Mouse movement feeds UpdateHighlight, which maps the pointer to a slice
 * by distance and angle, swaps the styling of the old and new slices and rewrites the hub text.
 * Brushes, shadows and wedge geometry are static and frozen, so every instance shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TaldeBex.Models;

namespace TaldeBex.UI;

public partial class RadialWheelControl : UserControl
{
    /// <summary>
    /// Frozen static resources let every wheel instance share the same brush objects.
    /// SetSliceActiveState switches each slice between the Inactive and Active sets.
    /// </summary>
    private static readonly Brush InactiveFill = CreateFrozenGradient(Color.FromRgb(255, 255, 255), Color.FromRgb(248, 250, 252));
    private static readonly Brush InactiveBorder = CreateFrozenBrush(Color.FromRgb(203, 213, 225));
    private static readonly Brush InactiveText = CreateFrozenBrush(Color.FromRgb(15, 23, 42));
    private static readonly Brush InactiveGlyph = CreateFrozenBrush(Color.FromRgb(2, 132, 199));
    private static readonly Brush ActiveFill = CreateFrozenGradient(Color.FromRgb(2, 132, 199), Color.FromRgb(14, 165, 233));
    private static readonly Brush ActiveBorder = CreateFrozenBrush(Color.FromRgb(255, 255, 255));
    private static readonly Brush ActiveText = Brushes.White;
    /// <summary>
    /// The alpha of 2 keeps the disc practically invisible, but the disc still has a non-null fill,
    /// so it takes part in hit testing and keeps MouseMove events coming in the space between and
    /// around the wedges.
    /// </summary>
    private static readonly Brush HitTestDiscFill = CreateFrozenBrush(Color.FromArgb(2, 15, 23, 42));
    private static readonly DropShadowEffect FrozenInactiveShadow = CreateFrozenShadow(8, 1, Color.FromRgb(15, 23, 42), 0.08);
    private static readonly DropShadowEffect FrozenActiveShadow = CreateFrozenShadow(14, 3, Color.FromRgb(2, 132, 199), 0.28);

    /// <summary>
    /// Wedge shapes are cached per (slice count, slice index) pair across all instances. The
    /// geometry built on the first request for a pair is reused on every later build.
    /// </summary>
    private static readonly ConcurrentDictionary<(int sliceCount, int sliceIndex), PathGeometry> WedgeGeometryCache = new();

    public event Action<WheelSlice>? SliceClicked;

    private List<WheelSlice> _slices = new();
    private WheelSlice? _currentHoveredSlice;

    /// <summary>
    /// These four lists run in parallel: entry i of each belongs to _slices[i], and
    /// SetSliceActiveState depends on that alignment.
    /// </summary>
    private readonly List<Path> _slicePaths = new();
    private readonly List<StackPanel> _sliceContents = new();
    private readonly List<TextBlock> _sliceGlyphs = new();
    private readonly List<TextBlock> _sliceLabels = new();

    /// <summary>
    /// A value of -1 means no slice is highlighted. UpdateHighlight compares against this field, so
    /// it only restyles when the hovered index changes.
    /// </summary>
    private int _currentHoveredIndex = -1;

    /// <summary>
    /// The geometry uses a fixed 360×360 coordinate space centred at (180, 180). The ring runs from
    /// radius 64 to radius 161.
    /// </summary>
    private const double OuterRadius = 161.0;
    private const double InnerRadius = 64.0;
    private const double CenterX = 180.0;
    private const double CenterY = 180.0;
    private const double HalfGapPx = 3.5;
    private const double CornerFilletRadius = 13.0;
    public static Point HubCenter => new(CenterX, CenterY);

    private string _defaultCenterText = "Órbita";
    private string _defaultSizeText = string.Empty;

    public RadialWheelControl()
    {
        InitializeComponent();

        WheelCanvas.MouseMove += (_, e) => UpdateHighlight(e.GetPosition(WheelCanvas));
        // Feeding the exact centre gives a distance of 0, which is inside the hover dead zone, so
        // leaving the canvas clears the highlight and restores the default hub text.
        WheelCanvas.MouseLeave += (_, _) => UpdateHighlight(new Point(CenterX, CenterY));
    }

    public void PlayOpenAnimation()
    {
        // One animation object drives both scale axes, so the wheel grows uniformly from 86% to
        // full size over 125 ms with an ease-out curve.
        DoubleAnimation revealAnimation = new(0.86, 1.0, TimeSpan.FromMilliseconds(125))
        {
            EasingFunction = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        WheelScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, revealAnimation);
        WheelScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, revealAnimation);
    }

    /// <summary>
    /// The hover state is reset before BuildWheel clears the per-slice lists. Without that, a stale
    /// index could be used against lists built for a different slice set.
    /// </summary>
    public void SetSlices(List<WheelSlice> slices, string defaultCenterText, string sizeSubtitle = "", bool isToolMode = false)
    {
        _slices = slices;
        _defaultCenterText = defaultCenterText;
        _defaultSizeText = sizeSubtitle;
        _currentHoveredSlice = null;
        _currentHoveredIndex = -1;

        UpdateCenterDefault();
        ActionSubtitle.Text = isToolMode ? "Ferramentas de arquivo (solte para abrir)" : "Converter formato (solte na fatia)";
        ModeHintText.Text = isToolMode
            ? "Modo Ferramentas  ·  Toque Shift p/ Formatos"
            : "Modo Formatos  ·  Toque Alt+Shift ou Ctrl p/ Ferramentas";

        BuildWheel();
    }

    private void UpdateCenterDefault()
    {
        CenterLabel.Text = _defaultCenterText;
        if (!string.IsNullOrWhiteSpace(_defaultSizeText))
        {
            CenterSubLabel.Text = _defaultSizeText;
            CenterSubLabel.Visibility = Visibility.Visible;
        }
        else
        {
            CenterSubLabel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Rebuilds the canvas from scratch. The hit disc is added first so it sits below every wedge
    /// and label. An empty slice list leaves only the disc on the canvas.
    /// </summary>
    private void BuildWheel()
    {
        WheelCanvas.Children.Clear();
        _slicePaths.Clear();
        _sliceContents.Clear();
        _sliceGlyphs.Clear();
        _sliceLabels.Clear();

        // The disc radius is 161 + 24 = 185, so pointer tracking extends a little past the outer
        // edge of the wedges.
        const double hitRadius = OuterRadius + 24.0;
        Ellipse hitZone = new()
        {
            Width = hitRadius * 2,
            Height = hitRadius * 2,
            Fill = HitTestDiscFill
        };
        Canvas.SetLeft(hitZone, CenterX - hitRadius);
        Canvas.SetTop(hitZone, CenterY - hitRadius);
        WheelCanvas.Children.Add(hitZone);

        int count = _slices.Count;
        if (count == 0)
        {
            return;
        }

        for (int index = 0; index < count; index++)
        {
            WheelSlice slice = _slices[index];

            PathGeometry geometry = WedgeGeometryCache.GetOrAdd(
                (count, index),
                _ => CreateRoundedAnnularWedge(
                    CenterX, CenterY, InnerRadius, OuterRadius,
                    slice.StartAngle, slice.EndAngle, HalfGapPx, CornerFilletRadius));

            Path sliceShape = new()
            {
                Data = geometry,
                Fill = InactiveFill,
                Stroke = InactiveBorder,
                StrokeThickness = 1.4,
                Cursor = Cursors.Hand,
                Effect = FrozenInactiveShadow,
                Tag = slice
            };

            // The handler reads the slice from the shape's Tag rather than capturing the loop
            // variable, so it always reports the slice that was stored on that shape.
            sliceShape.MouseLeftButtonUp += (s, e) =>
            {
                if (s is Path p && p.Tag is WheelSlice clickedSlice)
                {
                    SliceClicked?.Invoke(clickedSlice);
                }
            };

            WheelCanvas.Children.Add(sliceShape);
            _slicePaths.Add(sliceShape);

            // The span is normalised to the range (0, 360]. For example, start 315 and end 45 give
            // -270, which becomes 90. Equal start and end angles become a full 360.
            double span = slice.EndAngle - slice.StartAngle;
            while (span <= 0)
            {
                span += 360;
            }

            // The label is centred on the wedge's middle angle at radius (64 + 161) / 2 + 1 =
            // 113.5. WPF's y axis points down, so angles increase clockwise on screen.
            double midAngle = (slice.StartAngle + (span / 2.0)) * Math.PI / 180.0;
            const double labelRadius = (InnerRadius + OuterRadius) / 2.0 + 1.0;
            double labelX = CenterX + (labelRadius * Math.Cos(midAngle));
            double labelY = CenterY + (labelRadius * Math.Sin(midAngle));

            StackPanel labelContainer = new()
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                IsHitTestVisible = false
            };

            TextBlock glyphBlock = new()
            {
                Text = slice.IconGlyph ?? string.Empty,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                Foreground = InactiveGlyph,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1),
                Visibility = string.IsNullOrEmpty(slice.IconGlyph) ? Visibility.Collapsed : Visibility.Visible
            };

            TextBlock labelBlock = new()
            {
                Text = slice.Label,
                FontSize = count >= 8 ? 11.2 : (count >= 6 ? 12.2 : 13.5),
                FontWeight = FontWeights.Bold,
                Foreground = InactiveText,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            labelContainer.Children.Add(glyphBlock);
            labelContainer.Children.Add(labelBlock);

            // The stack is measured with no size limit to get its natural size, which is then used
            // to centre it on the label point. It is never arranged by the canvas before this, so
            // DesiredSize would otherwise be empty.
            labelContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(labelContainer, labelX - (labelContainer.DesiredSize.Width / 2.0));
            Canvas.SetTop(labelContainer, labelY - (labelContainer.DesiredSize.Height / 2.0));
            WheelCanvas.Children.Add(labelContainer);

            _sliceContents.Add(labelContainer);
            _sliceGlyphs.Add(glyphBlock);
            _sliceLabels.Add(labelBlock);
        }
    }

    /// <summary>
    /// Returns the hovered slice, or null if there is none. Visual changes happen only when the
    /// resolved index differs from the current one. The hover band runs from radius 54 to 191,
    /// which is wider than the drawn ring. For example, a pointer at (280, 180) gives dx = 100 and
    /// dy = 0, a squared distance of 10000 (between 2916 and 36481), and an angle of 0.
    /// </summary>
    public WheelSlice? UpdateHighlight(Point mousePos)
    {
        double dx = mousePos.X - CenterX;
        double dy = mousePos.Y - CenterY;
        double distanceSquared = (dx * dx) + (dy * dy);

        WheelSlice? foundSlice = null;
        int foundIndex = -1;

        const double hoverInnerRadius = InnerRadius - 10.0;
        const double hoverOuterRadius = OuterRadius + 30.0;
        if (distanceSquared >= (hoverInnerRadius * hoverInnerRadius) && distanceSquared <= (hoverOuterRadius * hoverOuterRadius))
        {
            // Atan2 returns a value in (-180, 180]. Negative values are shifted up into [0, 360)
            // so they use the same convention as the slice angles.
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            if (angle < 0)
            {
                angle += 360.0;
            }

            // The first matching slice wins. Where slices share a boundary angle, the lower index
            // takes it.
            for (int i = 0; i < _slices.Count; i++)
            {
                if (IsAngleInSector(angle, _slices[i].StartAngle, _slices[i].EndAngle))
                {
                    foundSlice = _slices[i];
                    foundIndex = i;
                    break;
                }
            }
        }

        if (foundIndex != _currentHoveredIndex)
        {
            // The bounds checks guard against an index that does not belong to the current shape
            // list.
            if (_currentHoveredIndex >= 0 && _currentHoveredIndex < _slicePaths.Count)
            {
                SetSliceActiveState(_currentHoveredIndex, false);
            }

            if (foundIndex >= 0 && foundIndex < _slicePaths.Count)
            {
                SetSliceActiveState(foundIndex, true);
            }

            _currentHoveredIndex = foundIndex;
            _currentHoveredSlice = foundSlice;

            if (_currentHoveredSlice != null)
            {
                CenterLabel.Text = _currentHoveredSlice.Label;
                CenterSubLabel.Visibility = Visibility.Collapsed;
                ActionSubtitle.Text = _currentHoveredSlice.ActionDescription;
            }
            else
            {
                UpdateCenterDefault();
                ActionSubtitle.Text = "Solte o arquivo na opção desejada";
            }
        }

        return _currentHoveredSlice;
    }

    private void SetSliceActiveState(int index, bool active)
    {
        Path pathShape = _slicePaths[index];
        TextBlock glyphBlock = _sliceGlyphs[index];
        TextBlock labelBlock = _sliceLabels[index];
        StackPanel contentPanel = _sliceContents[index];

        pathShape.Fill = active ? ActiveFill : InactiveFill;
        pathShape.Stroke = active ? ActiveBorder : InactiveBorder;
        pathShape.Effect = active ? FrozenActiveShadow : FrozenInactiveShadow;
        labelBlock.Foreground = active ? ActiveText : InactiveText;
        glyphBlock.Foreground = active ? ActiveText : InactiveGlyph;

        // The active slice is raised above its neighbours so its border and shadow draw over them.
        // Its label goes one level higher so it stays on top of its own shape.
        Panel.SetZIndex(pathShape, active ? 10 : 0);
        Panel.SetZIndex(contentPanel, active ? 11 : 1);
    }

    public WheelSlice? GetHoveredSlice() => _currentHoveredSlice;

    /// <summary>
    /// When start is greater than end, the sector wraps through 0°. For example, with start 315 and
    /// end 45, an angle of 10 fails the first test but passes the second.
    /// </summary>
    private static bool IsAngleInSector(double angle, double start, double end)
    {
        if (start <= end)
        {
            return angle >= start && angle <= end;
        }

        return angle >= start || angle <= end;
    }

    /// <summary>
    /// Builds a closed annular wedge with a rounded corner at each of its four corners, inset by
    /// halfGapPx on each side so neighbouring wedges leave a gap. The outline runs clockwise along
    /// the outer arc, turns a corner, runs inward along the end edge, turns a corner, runs
    /// counterclockwise along the inner arc, turns a corner, and runs back out along the start edge
    /// to the last corner.
    /// </summary>
    private static PathGeometry CreateRoundedAnnularWedge(
        double cx,
        double cy,
        double rIn,
        double rOut,
        double startAngleDeg,
        double endAngleDeg,
        double halfGapPx,
        double cornerRadius)
    {
        // U gives the unit radial direction at an angle, and T gives the unit tangent, which is U
        // rotated 90° toward increasing angle.
        Vector U(double theta) => new(Math.Cos(theta), Math.Sin(theta));
        Vector T(double theta) => new(-Math.Sin(theta), Math.Cos(theta));

        double spanDeg = endAngleDeg - startAngleDeg;
        while (spanDeg <= 0)
        {
            spanDeg += 360;
        }

        double arcInnerPx = (spanDeg * Math.PI / 180.0 * rIn) - (2.0 * halfGapPx);
        // The corner radius is capped at 35% of the ring thickness and 28% of the usable inner arc
        // length, and never drops below 3. For example, with 6 slices of 60°: 67.0 − 7 = 60.0, so
        // the caps are 16.8 and 33.95 and the radius stays at 13.
        double rCorner = Math.Max(3.0, Math.Min(cornerRadius, Math.Min((rOut - rIn) * 0.35, arcInnerPx * 0.28)));

        double rOutC = rOut - rCorner;
        double rInC = rIn + rCorner;

        double startRad = startAngleDeg * Math.PI / 180.0;
        double endRad = (startAngleDeg + spanDeg) * Math.PI / 180.0;

        // These are the angular insets that place each corner circle's centre halfGap + rCorner
        // away from the radial edge. The ratio is clamped to 0.95 because Asin returns NaN above
        // 1. With the 60° example, dOut = asin(16.5 / 148) ≈ 0.112 rad and dIn = asin(16.5 / 77) ≈
        // 0.216 rad.
        double dOut = Math.Asin(Math.Min(0.95, (halfGapPx + rCorner) / rOutC));
        double dIn = Math.Asin(Math.Min(0.95, (halfGapPx + rCorner) / rInC));

        double a1 = startRad + dOut;
        double a2 = endRad - dOut;
        double a3 = startRad + dIn;
        double a4 = endRad - dIn;
        // When the insets overlap on a very narrow slice, the arc collapses to a 0.02 rad sliver
        // around the middle angle, so the figure still has a positive sweep.
        if (a2 <= a1)
        {
            double mid = (startRad + endRad) * 0.5;
            a1 = mid - 0.01;
            a2 = mid + 0.01;
        }

        if (a4 <= a3)
        {
            double mid = (startRad + endRad) * 0.5;
            a3 = mid - 0.01;
            a4 = mid + 0.01;
        }

        Point center = new(cx, cy);
        // P1 to P4 are the centres of the four corner circles. The outer pair sits at rOut −
        // rCorner and the inner pair at rIn + rCorner, so each circle touches its ring.
        Point P1 = center + (U(a1) * rOutC);
        Point P2 = center + (U(a2) * rOutC);
        Point P3 = center + (U(a4) * rInC);
        Point P4 = center + (U(a3) * rInC);

        Point outerStart = center + (U(a1) * rOut);
        Point outerEnd = center + (U(a2) * rOut);
        // The tangent is offset at endRad on the end side and subtracted at startRad on the start
        // side, which places each corner arc's straight-edge endpoint on the inset radial edge.
        Point outerCornerStartArcEnd = P2 + (T(endRad) * rCorner);
        Point outerCornerEndArcStart = P3 + (T(endRad) * rCorner);
        Point innerEndArcStart = center + (U(a4) * rIn);
        Point innerStartArcEnd = center + (U(a3) * rIn);
        Point innerCornerEndArcEnd = P4 - (T(startRad) * rCorner);
        Point innerCornerStartArcStart = P1 - (T(startRad) * rCorner);

        PathFigure figure = new()
        {
            StartPoint = outerStart,
            IsClosed = true,
            IsFilled = true
        };

        Size outerRadiusSize = new(rOut, rOut);
        Size innerRadiusSize = new(rIn, rIn);
        Size cornerRadiusSize = new(rCorner, rCorner);

        figure.Segments.Add(new ArcSegment(
            outerEnd,
            outerRadiusSize,
            0,
            (a2 - a1) > Math.PI,
            SweepDirection.Clockwise,
            true));
        figure.Segments.Add(new ArcSegment(
            outerCornerStartArcEnd,
            cornerRadiusSize,
            0,
            false,
            SweepDirection.Clockwise,
            true));
        figure.Segments.Add(new LineSegment(outerCornerEndArcStart, true));
        figure.Segments.Add(new ArcSegment(
            innerEndArcStart,
            cornerRadiusSize,
            0,
            false,
            SweepDirection.Clockwise,
            true));
        figure.Segments.Add(new ArcSegment(
            innerStartArcEnd,
            innerRadiusSize,
            0,
            (a4 - a3) > Math.PI,
            SweepDirection.Counterclockwise,
            true));
        figure.Segments.Add(new ArcSegment(
            innerCornerEndArcEnd,
            cornerRadiusSize,
            0,
            false,
            SweepDirection.Clockwise,
            true));
        figure.Segments.Add(new LineSegment(innerCornerStartArcStart, true));
        figure.Segments.Add(new ArcSegment(
            outerStart,
            cornerRadiusSize,
            0,
            false,
            SweepDirection.Clockwise,
            true));

        PathGeometry geometry = new();
        geometry.Figures.Add(figure);
        // Freezing makes the geometry immutable, so the static cache can share it across
        // instances.
        geometry.Freeze();
        return geometry;
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush CreateFrozenGradient(Color top, Color bottom)
    {
        LinearGradientBrush brush = new(top, bottom, new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return brush;
    }

    private static DropShadowEffect CreateFrozenShadow(double blur, double depth, Color color, double opacity)
    {
        DropShadowEffect shadow = new()
        {
            BlurRadius = blur,
            ShadowDepth = depth,
            Direction = 270,
            Color = color,
            Opacity = opacity
        };

        shadow.Freeze();
        return shadow;
    }
}

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SelleLio.Core.Scene;

namespace SelleLio.App;

/// <summary>
/// The whole original image with each keyframe's exported frame on it and the flight path between
/// the targets. Dragging a frame moves its target, dragging a corner changes its travel, the wheel
/// its zoom; dragging a path's middle handle bends that leg's curve.
/// </summary>
public sealed class KeyframeOverview : FrameworkElement
{
    private const double HandleRadius = 6;

    private ImageSource? _image;
    private double _imageWidth, _imageHeight, _frameWidth, _frameHeight;
    private IReadOnlyList<KeyframeItem> _keyframes = [];
    private KeyframeItem? _selected;

    // Screen position of image pixel (0, 0) and screen pixels per image pixel, set by each render.
    private Point _origin;
    private double _scale = 1;

    private enum DragMode { None, Move, Resize, Curve }
    private DragMode _drag;
    private KeyframeItem? _dragged;
    private Vector _grabOffset;

    /// <summary>Raised while a frame is dragged (target), resized (travel) or wheeled (zoom).</summary>
    public event EventHandler<KeyframeFrameEditedEventArgs>? FrameEdited;

    /// <summary>Raised while a leg's curve handle is dragged.</summary>
    public event EventHandler<KeyframeCurveEditedEventArgs>? CurveEdited;

    /// <summary>
    /// Sets what the overview shows: the original image and its pixel size, the exported frame at
    /// travel 0 and zoom 1 in image pixels, the keyframes and the selected one.
    /// </summary>
    public void Show(ImageSource? image, double imageWidth, double imageHeight, double frameWidth, double frameHeight,
        IReadOnlyList<KeyframeItem> keyframes, KeyframeItem? selected)
    {
        (_image, _imageWidth, _imageHeight, _frameWidth, _frameHeight) = (image, imageWidth, imageHeight, frameWidth, frameHeight);
        _keyframes = keyframes;
        _selected = selected;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole area take mouse input.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_image is null || _imageWidth <= 0 || _imageHeight <= 0) return;
        _scale = Math.Min(ActualWidth / _imageWidth, ActualHeight / _imageHeight);
        _origin = new Point((ActualWidth - _imageWidth * _scale) / 2, (ActualHeight - _imageHeight * _scale) / 2);
        dc.DrawImage(_image, new Rect(_origin, new Size(_imageWidth * _scale, _imageHeight * _scale)));

        var pathPen = new Pen(Brushes.DeepSkyBlue, 1.5);
        for (int i = 1; i < _keyframes.Count; i++)
        {
            var (a, b) = (_keyframes[i - 1], _keyframes[i]);
            // The leg is the quadratic Bezier CameraPath evaluates; its middle lies at the
            // straight midpoint plus the curve vector, which is where the handle sits.
            var control = ToScreen((a.TargetX + b.TargetX) / 2 + 2 * b.CurveX, (a.TargetY + b.TargetY) / 2 + 2 * b.CurveY);
            var figure = new PathFigure { StartPoint = ToScreen(a.TargetX, a.TargetY) };
            figure.Segments.Add(new QuadraticBezierSegment(control, ToScreen(b.TargetX, b.TargetY), true));
            dc.DrawGeometry(null, pathPen, new PathGeometry([figure]));
            dc.DrawEllipse(Brushes.DeepSkyBlue, null, CurveHandle(i), HandleRadius - 2, HandleRadius - 2);
        }

        foreach (var k in _keyframes)
        {
            bool selected = ReferenceEquals(k, _selected);
            var pen = new Pen(selected ? Brushes.Orange : Brushes.LightGray, selected ? 2 : 1);
            dc.DrawRectangle(null, pen, FrameRect(k));
            var label = new FormattedText(k.Number.ToString(), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, pen.Brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(label, FrameRect(k).TopLeft + new Vector(3, 1));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var (x, y) = ToImage(p);
        // Curve handles first, then corners (travel), then the inside of a frame (target); the
        // selected keyframe wins over the others.
        for (int i = 1; i < _keyframes.Count && _drag == DragMode.None; i++)
            if ((CurveHandle(i) - p).Length <= HandleRadius) Begin(DragMode.Curve, _keyframes[i]);
        foreach (var k in HitOrder())
        {
            if (_drag != DragMode.None) break;
            var r = FrameRect(k);
            if (new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight }.Any(c => (c - p).Length <= HandleRadius))
                Begin(DragMode.Resize, k);
            else if (r.Contains(p))
            {
                Begin(DragMode.Move, k);
                _grabOffset = new Vector(k.TargetX - x, k.TargetY - y);
                // Raising the unchanged frame selects the keyframe in the view model.
                RaiseFrame(k, k.TargetX, k.TargetY, Travel(k), Zoom(k));
            }
        }
        if (_drag != DragMode.None)
        {
            CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag == DragMode.None || _dragged is not { } k) return;
        var (x, y) = ToImage(e.GetPosition(this));
        switch (_drag)
        {
            case DragMode.Move:
                RaiseFrame(k, x + _grabOffset.X, y + _grabOffset.Y, Travel(k), Zoom(k));
                break;
            case DragMode.Resize when _frameWidth > 0 && _frameHeight > 0:
                // The frame is FrameBase × (1 − travel) / zoom wide; the corner sets the width
                // (or the height, whichever reaches further) and travel follows at the same zoom.
                double width = Math.Max(2 * Math.Abs(x - k.TargetX), 2 * Math.Abs(y - k.TargetY) * _frameWidth / _frameHeight);
                RaiseFrame(k, k.TargetX, k.TargetY, 1 - width * Zoom(k) / _frameWidth, Zoom(k));
                break;
            case DragMode.Curve:
                int i = IndexOf(k);
                if (i < 1) break;
                var a = _keyframes[i - 1];
                CurveEdited?.Invoke(this, new KeyframeCurveEditedEventArgs(k,
                    x - (a.TargetX + k.TargetX) / 2, y - (a.TargetY + k.TargetY) / 2));
                break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag == DragMode.None) return;
        _drag = DragMode.None;
        _dragged = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        if (HitOrder().FirstOrDefault(k => FrameRect(k).Contains(p)) is not { } k) return;
        // One wheel notch zooms by a tenth.
        RaiseFrame(k, k.TargetX, k.TargetY, Travel(k), Zoom(k) * Math.Pow(1.1, e.Delta / 120.0));
        e.Handled = true;
    }

    private void Begin(DragMode mode, KeyframeItem keyframe) => (_drag, _dragged) = (mode, keyframe);

    private void RaiseFrame(KeyframeItem k, double targetX, double targetY, double travel, double zoom) =>
        FrameEdited?.Invoke(this, new KeyframeFrameEditedEventArgs(k, targetX, targetY, travel, zoom));

    private IEnumerable<KeyframeItem> HitOrder() =>
        _keyframes.Where(k => ReferenceEquals(k, _selected)).Concat(_keyframes.Reverse().Where(k => !ReferenceEquals(k, _selected)));

    private int IndexOf(KeyframeItem k)
    {
        for (int i = 0; i < _keyframes.Count; i++)
            if (ReferenceEquals(_keyframes[i], k)) return i;
        return -1;
    }

    private static double Travel(KeyframeItem k) => Math.Clamp(k.TravelPercent / 100, 0, CameraPath.MaxTravel);
    private static double Zoom(KeyframeItem k) => k.Zoom > 0 ? k.Zoom : 1;

    /// <summary>The part of the image a keyframe shows: the base frame shrunk by the background's
    /// magnification, 1 / (1 − travel) times the zoom.</summary>
    private Rect FrameRect(KeyframeItem k)
    {
        double shrink = (1 - Travel(k)) / Zoom(k);
        double w = _frameWidth * shrink * _scale, h = _frameHeight * shrink * _scale;
        var centre = ToScreen(k.TargetX, k.TargetY);
        return new Rect(centre.X - w / 2, centre.Y - h / 2, w, h);
    }

    private Point CurveHandle(int i)
    {
        var (a, b) = (_keyframes[i - 1], _keyframes[i]);
        return ToScreen((a.TargetX + b.TargetX) / 2 + b.CurveX, (a.TargetY + b.TargetY) / 2 + b.CurveY);
    }

    private Point ToScreen(double x, double y) => new(_origin.X + x * _scale, _origin.Y + y * _scale);

    private (double X, double Y) ToImage(Point p) => ((p.X - _origin.X) / _scale, (p.Y - _origin.Y) / _scale);
}

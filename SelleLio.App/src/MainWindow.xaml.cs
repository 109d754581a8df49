using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SkiaSharp;

namespace SelleLio.App;

public partial class MainWindow : Window
{
    // Pick and grab radius around stars and keyframe targets, in screen pixels.
    private const double PickRadius = 8;
    // The mark of a star whose photometry was predicted, not measured: a small triangle, drawn below its circle.
    private static readonly Geometry PredictedMark = Geometry.Parse("M 0,6 L 8,6 4,0 Z");

    private readonly MainViewModel _vm;
    private WriteableBitmap? _preview, _original;
    private bool _dragging;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        viewModel.Keyframes.CollectionChanged += (_, _) => UpdateOverview();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Preview):
                // The view model disposes a replaced bitmap right after this event, so the pixels
                // are copied now. The overlay follows through SizeChanged where the size changes.
                _preview = ToBitmap(_vm.Preview, _preview);
                PreviewImage.Source = _preview;
                break;
            case nameof(MainViewModel.Image):
                // OriginalPreview has no event of its own; it changes together with the image.
                _original = ToBitmap(_vm.OriginalPreview, null);
                UpdateOverview();
                DrawPreviewOverlay();
                break;
            case nameof(MainViewModel.OverlayStars) or nameof(MainViewModel.ShowOverlay) or nameof(MainViewModel.ShowLabels)
                or nameof(MainViewModel.MarkPredicted) or nameof(MainViewModel.Photometry):
                DrawStarMarks();
                break;
            case nameof(MainViewModel.ViewLayer):
                DrawPreviewOverlay();
                break;
            case nameof(MainViewModel.KeyframeTargets) or nameof(MainViewModel.SelectedKeyframe)
                or nameof(MainViewModel.FrameBaseWidth) or nameof(MainViewModel.FrameBaseHeight):
                UpdateOverview();
                DrawKeyframeTargets();
                break;
        }
    }

    /// <summary>Copies an SKBitmap's BGRA pixels into a WPF bitmap, reusing one of the same size.</summary>
    private static WriteableBitmap? ToBitmap(SKBitmap? source, WriteableBitmap? reuse)
    {
        if (source is null) return null;
        var bitmap = reuse is not null && reuse.PixelWidth == source.Width && reuse.PixelHeight == source.Height
            ? reuse
            : new WriteableBitmap(source.Width, source.Height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, source.Width, source.Height), source.GetPixels(), source.ByteCount, source.RowBytes);
        return bitmap;
    }

    private void UpdateOverview() =>
        Overview.Show(_original, _vm.Image?.Width ?? 0, _vm.Image?.Height ?? 0, _vm.FrameBaseWidth, _vm.FrameBaseHeight,
            _vm.Keyframes, _vm.SelectedKeyframe);

    /// <summary>Catalogue stars and keyframe targets over the image; the scene view has neither.</summary>
    private void DrawPreviewOverlay()
    {
        DrawStarMarks();
        DrawKeyframeTargets();
    }

    /// <summary>Image pixels to overlay coordinates; null while the overlay shows nothing.</summary>
    private Func<double, double, Point>? ImageToOverlay()
    {
        var image = _vm.Image;
        if (image is null || PreviewImage.ActualWidth <= 0 || _vm.ViewLayer == ViewLayer.Scene) return null;
        double scale = PreviewImage.ActualWidth / image.Width;
        var origin = PreviewImage.TranslatePoint(new Point(0, 0), PreviewOverlay);
        return (x, y) => new(origin.X + x * scale, origin.Y + y * scale);
    }

    /// <summary>
    /// The catalogue marks as one cached drawing of the overlay's size: a field holds up to MaxStars stars,
    /// far too many for an element each. Built only when the stars, their display options or the size change.
    /// </summary>
    private void DrawStarMarks()
    {
        StarMarks.Source = null;
        if (ImageToOverlay() is not { } at || !_vm.ShowOverlay) return;
        var area = new Rect(PreviewOverlay.RenderSize);
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The clipped transparent area makes the drawing's bounds the overlay's, so it lies at its origin.
            dc.PushClip(new RectangleGeometry(area));
            dc.DrawRectangle(Brushes.Transparent, null, area);
            foreach (var star in _vm.OverlayStars)
            {
                var p = at(star.X, star.Y);
                var brush = new SolidColorBrush(Color.FromRgb(star.R, star.G, star.B));
                brush.Freeze();
                var pen = new Pen(brush, 1);
                pen.Freeze();
                dc.DrawEllipse(null, pen, p, PickRadius, PickRadius);
                if (_vm.ShowLabels && star.Star.Name is { Length: > 0 } name)
                    dc.DrawText(new FormattedText(name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, brush, pixelsPerDip),
                        p + new Vector(PickRadius, -PickRadius));
                if (_vm.MarkPredicted && _vm.MeasurementFor(star.Star) is { Predicted: true })
                {
                    dc.PushTransform(new TranslateTransform(p.X - 4, p.Y + PickRadius + 2));
                    dc.DrawGeometry(null, pen, PredictedMark);
                    dc.Pop();
                }
            }
        }
        drawing.Freeze();
        StarMarks.Source = new DrawingImage(drawing);
    }

    /// <summary>The keyframe targets: few elements, redrawn on every keyframe edit and drag.</summary>
    private void DrawKeyframeTargets()
    {
        PreviewOverlay.Children.Clear();
        if (ImageToOverlay() is not { } at) return;
        foreach (var (x, y) in _vm.KeyframeTargets)
        {
            var target = new Rectangle { Width = 2 * PickRadius, Height = 2 * PickRadius, Stroke = Brushes.Orange, StrokeThickness = 2 };
            var p = at(x, y) - new Vector(PickRadius, PickRadius);
            Canvas.SetLeft(target, p.X);
            Canvas.SetTop(target, p.Y);
            PreviewOverlay.Children.Add(target);
        }
    }

    /// <summary>The mouse position in image pixels (whatever layer and scale the preview shows).</summary>
    private bool ImagePoint(MouseEventArgs e, out double x, out double y, out double radius)
    {
        x = y = radius = 0;
        if (_vm.Image is not { } image || PreviewImage.ActualWidth <= 0) return false;
        double perScreenPixel = image.Width / PreviewImage.ActualWidth;
        var p = e.GetPosition(PreviewImage);
        (x, y, radius) = (p.X * perScreenPixel, p.Y * perScreenPixel, PickRadius * perScreenPixel);
        return true;
    }

    private void Preview_MouseMove(object sender, MouseEventArgs e)
    {
        if (!ImagePoint(e, out double x, out double y, out double radius)) return;
        if (_dragging) _vm.DragKeyframeTarget(x, y);
        else _vm.UpdateCursor(x, y, radius);
    }

    private void Preview_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!ImagePoint(e, out double x, out double y, out double radius)) return;
        // A click on a keyframe's target grabs it; anywhere else it sets the camera target.
        int index = _vm.KeyframeTargetAt(x, y, radius);
        if (index >= 0 && _vm.BeginDragKeyframe(index))
        {
            _dragging = true;
            PreviewImage.CaptureMouse();
        }
        else
            _vm.SetTargetFromView(x, y);
    }

    private void Preview_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        PreviewImage.ReleaseMouseCapture();
    }

    private void Preview_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!_dragging) _vm.UpdateCursor(-1, -1, 0);
    }

    private void Preview_SizeChanged(object sender, SizeChangedEventArgs e) => DrawPreviewOverlay();

    private void Overview_FrameEdited(object? sender, KeyframeFrameEditedEventArgs e) =>
        _vm.SetFrameFromOverview(e.Keyframe, e.TargetX, e.TargetY, e.Travel, e.Zoom);

    private void Overview_CurveEdited(object? sender, KeyframeCurveEditedEventArgs e) =>
        _vm.SetSegmentCurve(e.Keyframe, e.CurveX, e.CurveY);

    private void PanelMove_DragDelta(object sender, DragDeltaEventArgs e)
    {
        Canvas.SetLeft(KeyframePanel, Math.Max(0, Canvas.GetLeft(KeyframePanel) + e.HorizontalChange));
        Canvas.SetTop(KeyframePanel, Math.Max(0, Canvas.GetTop(KeyframePanel) + e.VerticalChange));
    }

    private void PanelResize_DragDelta(object sender, DragDeltaEventArgs e)
    {
        KeyframePanel.Width = Math.Max(240, KeyframePanel.Width + e.HorizontalChange);
        KeyframePanel.Height = Math.Max(240, KeyframePanel.Height + e.VerticalChange);
    }

    private void ResetBackgroundGamma_Click(object sender, RoutedEventArgs e) => _vm.ResetBackgroundGamma();
    private void ResetStarSaturation_Click(object sender, RoutedEventArgs e) => _vm.ResetStarSaturation();
    private void ResetStarSize_Click(object sender, RoutedEventArgs e) => _vm.ResetStarSize();
    private void ResetStarBrightness_Click(object sender, RoutedEventArgs e) => _vm.ResetStarBrightness();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A first start has no saved placement; the panel keeps the position the XAML gives it.
        var (left, top, width, height) = _vm.KeyframePanelPlacement;
        if (width > 0 && height > 0)
        {
            Canvas.SetLeft(KeyframePanel, left);
            Canvas.SetTop(KeyframePanel, top);
            KeyframePanel.Width = width;
            KeyframePanel.Height = height;
        }
        _vm.StartBackgroundChecks();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The placement goes into the settings before OnClosing saves them.
        _vm.KeyframePanelPlacement = (Canvas.GetLeft(KeyframePanel), Canvas.GetTop(KeyframePanel),
            KeyframePanel.Width, KeyframePanel.Height);
        _vm.OnClosing();
    }
}

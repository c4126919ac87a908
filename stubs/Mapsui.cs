// Stand-in for Mapsui, Mapsui.Rendering.Skia and Mapsui.UI.Maui, which NuGet here does not serve: map geometry, the
// navigator, layers, features, styles, the tap hit test and the style-renderer registry. Mapsui's own drawing of symbols,
// labels and tiles is a renderer and is not rebuilt: MapRenderer draws only the styles that have a registered style renderer.
// MapControl's SetSize, Tap and Render are the host's part, which the platform and Mapsui's gesture and drawing loop do.
using System.Collections;
using System.Collections.Concurrent;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Rendering;
using Mapsui.Rendering.Skia;
using Mapsui.Rendering.Skia.SkiaStyles;
using Mapsui.Styles;
using SkiaSharp;

namespace Mapsui
{
    public sealed record MPoint(double X, double Y);

    public sealed record MRect(double MinX, double MinY, double MaxX, double MaxY);

    public sealed record MMinMax(double Min, double Max);

    /// <summary>What the map shows: a centre and resolution in world units, a rotation in degrees and a size in pixels.</summary>
    public record struct Viewport(double CenterX, double CenterY, double Resolution, double Rotation, double Width, double Height)
    {
        public readonly MPoint ScreenToWorld(ScreenPosition position) => ScreenToWorld(position.X, position.Y);

        public readonly MPoint ScreenToWorld(double x, double y)
        {
            var (dx, dy) = Rotate((x - Width / 2) * Resolution, (Height / 2 - y) * Resolution, Rotation);
            return new MPoint(CenterX + dx, CenterY + dy);
        }

        public readonly ScreenPosition WorldToScreen(MPoint point)
        {
            var (dx, dy) = Rotate(point.X - CenterX, point.Y - CenterY, -Rotation);
            return new ScreenPosition(Width / 2 + dx / Resolution, Height / 2 - dy / Resolution);
        }

        private static (double X, double Y) Rotate(double x, double y, double degrees)
        {
            var angle = degrees * Math.PI / 180;
            return (x * Math.Cos(angle) - y * Math.Sin(angle), x * Math.Sin(angle) + y * Math.Cos(angle));
        }
    }

    public sealed class ViewportChangedEventArgs(Viewport previousViewport, Viewport viewport) : EventArgs
    {
        public Viewport PreviousViewport { get; } = previousViewport;
        public Viewport Viewport { get; } = viewport;
    }

    public sealed class Navigator
    {
        public Viewport Viewport { get; private set; }
        public event EventHandler<ViewportChangedEventArgs>? ViewportChanged;
        public bool PanLock { get; set; }
        public bool ZoomLock { get; set; }
        public bool RotationLock { get; set; }
        public MRect? OverridePanBounds { get; set; }
        public MMinMax? OverrideZoomBounds { get; set; }
        public MMinMax? ZoomBounds => OverrideZoomBounds;

        public void SetViewport(Viewport viewport)
        {
            var previous = Viewport;
            if (previous == viewport) return;
            Viewport = viewport;
            ViewportChanged?.Invoke(this, new ViewportChangedEventArgs(previous, viewport));
        }

        public void SetSize(double width, double height) => SetViewport(Viewport with { Width = width, Height = height });

        /// <param name="duration">Animation length in milliseconds; nothing animates here, so the rotation applies at once.</param>
        public void RotateTo(double rotation, long duration = -1)
        {
            if (!RotationLock) SetViewport(Viewport with { Rotation = rotation });
        }
    }

    public sealed class LayerCollection : IEnumerable<ILayer>
    {
        private readonly List<(ILayer Layer, int Group)> _layers = [];

        public void Add(ILayer layer, int group = 0) => Insert(int.MaxValue, [layer], group);

        /// <summary>Inserts at an index within a group; groups are drawn in ascending order, each layer over those before it.</summary>
        public void Insert(int index, IEnumerable<ILayer> layers, int group = 0)
        {
            var at = _layers.Count(l => l.Group < group) + Math.Min(index, _layers.Count(l => l.Group == group));
            _layers.InsertRange(at, layers.Select(layer => (layer, group)));
        }

        public bool Remove(ILayer layer) => _layers.RemoveAll(l => l.Layer == layer) > 0;
        public IEnumerator<ILayer> GetEnumerator() => _layers.Select(l => l.Layer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Map : IDisposable
    {
        public Navigator Navigator { get; } = new();
        public LayerCollection Layers { get; } = new();
        public event EventHandler<MapEventArgs>? Tapped;

        internal void OnTapped(MapEventArgs e) => Tapped?.Invoke(this, e);

        /// <summary>Mapsui stops its tile fetches here; this map fetches no tiles.</summary>
        public void AbortFetch() { }

        /// <summary>Mapsui asks its drawing loop for a new frame here; this map has none: the host draws through MapRenderer.</summary>
        public void Refresh() { }

        public void Dispose()
        {
            foreach (var layer in Layers.ToArray())
            {
                Layers.Remove(layer);
                layer.Dispose();
            }
        }
    }

    public delegate void CoordinateSetter(double x, double y);

    public interface IFeature
    {
        object? Data { get; set; }
        ICollection<IStyle> Styles { get; set; }
        void CoordinateVisitor(Action<double, double, CoordinateSetter> visit);
        void Modified();
    }

    public enum GestureType { SingleTap, DoubleTap, LongPress }

    public sealed record MapInfo(IFeature? Feature);

    public sealed class MapEventArgs(ScreenPosition screenPosition, MPoint worldPosition, GestureType gestureType, Viewport viewport) : EventArgs
    {
        public MPoint WorldPosition { get; } = worldPosition;
        public GestureType GestureType { get; } = gestureType;
        public bool Handled { get; set; }

        /// <summary>The topmost feature of the layers whose symbol covers the tapped point.</summary>
        public MapInfo GetMapInfo(IEnumerable<ILayer> layers)
        {
            var renderService = new RenderService();
            return new MapInfo(layers.Reverse().OfType<MemoryLayer>().SelectMany(l => l.Features.Reverse()).FirstOrDefault(feature =>
            {
                if (feature is not PointFeature point) return false;
                var screen = viewport.WorldToScreen(point.Point);
                var distance = Math.Sqrt(Math.Pow(screen.X - screenPosition.X, 2) + Math.Pow(screen.Y - screenPosition.Y, 2));
                return feature.Styles.Any(style => distance <= MapRenderer.FeatureSize(style, renderService, feature) / 2);
            }));
        }
    }
}

namespace Mapsui.Manipulations
{
    public readonly record struct ScreenPosition(double X, double Y);
}

namespace Mapsui.Extensions
{
    public static class ViewportExtensions
    {
        public static bool HasSize(this Viewport viewport) => viewport.Width > 0 && viewport.Height > 0;

        /// <summary>The world rectangle that holds the whole (possibly rotated) viewport.</summary>
        public static MRect ToExtent(this Viewport viewport)
        {
            MPoint[] corners = [viewport.ScreenToWorld(0, 0), viewport.ScreenToWorld(viewport.Width, 0),
                viewport.ScreenToWorld(0, viewport.Height), viewport.ScreenToWorld(viewport.Width, viewport.Height)];
            return new MRect(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
        }
    }
}

namespace Mapsui.Layers
{
    public sealed class Hyperlink
    {
        public string? Text { get; set; }
        public string? Url { get; set; }
    }

    public interface ILayer : IDisposable
    {
        string Name { get; }
        Hyperlink Attribution { get; }
        double Opacity { get; }
    }

    public class MemoryLayer(string name) : ILayer
    {
        public string Name { get; } = name;
        public Hyperlink Attribution { get; } = new();
        public double Opacity { get; set; } = 1;
        public IEnumerable<IFeature> Features { get; set; } = [];
        public IStyle? Style { get; set; }

        /// <summary>Mapsui rebuilds its feature index here; features are read as they stand.</summary>
        public void FeaturesWereModified() { }

        /// <summary>Mapsui tells its drawing loop here; the host draws through MapRenderer instead.</summary>
        public void DataHasChanged() { }

        public void Dispose() => Features = [];
    }

    public sealed class PointFeature(MPoint point) : IFeature
    {
        public PointFeature(double x, double y) : this(new MPoint(x, y)) { }

        public MPoint Point { get; private set; } = point;
        public object? Data { get; set; }
        public ICollection<IStyle> Styles { get; set; } = [];

        public void CoordinateVisitor(Action<double, double, CoordinateSetter> visit) =>
            visit(Point.X, Point.Y, (x, y) => Point = new MPoint(x, y));

        /// <summary>Mapsui drops the feature's cached drawing here; nothing is cached.</summary>
        public void Modified() { }
    }
}

namespace Mapsui.Styles
{
    public readonly record struct Color(int R, int G, int B, int A = 255)
    {
        public static Color White => new(255, 255, 255);
    }

    public sealed record Brush(Color Color);

    public sealed record Pen(Color Color, double Width = 1);

    public interface IStyle
    {
        double Opacity { get; }
    }

    public abstract class Style : IStyle
    {
        public double Opacity { get; set; } = 1;
    }

    public class BasePointStyle : Style
    {
        public double SymbolScale { get; set; } = 1;
    }

    public class SymbolStyle : BasePointStyle
    {
        public Brush? Fill { get; set; }
        public Pen? Outline { get; set; }
    }

    public class LabelStyle : Style
    {
        public enum HorizontalAlignmentEnum { Left, Center, Right }

        public enum VerticalAlignmentEnum { Top, Center, Bottom }

        public string? Text { get; set; }
        public Color ForeColor { get; set; }
        public Brush? BackColor { get; set; }
        public Pen? Halo { get; set; }
        public HorizontalAlignmentEnum HorizontalAlignment { get; set; }
        public VerticalAlignmentEnum VerticalAlignment { get; set; }
        public bool CollisionDetection { get; set; }
    }
}

namespace Mapsui.Rendering
{
    /// <summary>Mapsui keeps its symbol and image caches here; nothing is cached.</summary>
    public sealed class RenderService { }

    public interface IFeatureSize
    {
        bool NeedsFeature { get; }
        double FeatureSize(IStyle style, RenderService renderService, IFeature feature);
    }
}

namespace Mapsui.Rendering.Skia.SkiaStyles
{
    public interface ISkiaStyleRenderer
    {
        bool Draw(SKCanvas canvas, Viewport viewport, ILayer layer, IFeature feature, IStyle style, RenderService renderService, long iteration);
    }
}

namespace Mapsui.Rendering.Skia
{
    public static class MapRenderer
    {
        private static readonly ConcurrentDictionary<Type, ISkiaStyleRenderer> StyleRenderers = new();
        private static long _iteration;

        public static void RegisterStyleRenderer(Type type, ISkiaStyleRenderer renderer) => StyleRenderers[type] = renderer;

        /// <summary>Draws the layers in order, each feature's styles that have a registered style renderer.</summary>
        public static void Render(SKCanvas canvas, Viewport viewport, IEnumerable<ILayer> layers)
        {
            var renderService = new RenderService();
            var iteration = Interlocked.Increment(ref _iteration);
            foreach (var layer in layers.OfType<MemoryLayer>())
                foreach (var feature in layer.Features)
                    foreach (var style in feature.Styles)
                        if (StyleRenderers.TryGetValue(style.GetType(), out var renderer))
                            renderer.Draw(canvas, viewport, layer, feature, style, renderService, iteration);
        }

        /// <summary>A style's size in pixels: its renderer's if that knows it, else a 32-pixel symbol.</summary>
        internal static double FeatureSize(IStyle style, RenderService renderService, IFeature feature) =>
            StyleRenderers.TryGetValue(style.GetType(), out var renderer) && renderer is IFeatureSize size
                ? size.FeatureSize(style, renderService, feature)
                : 32 * ((style as BasePointStyle)?.SymbolScale ?? 1);
    }

    public static class PointStyleRenderer
    {
        /// <summary>Moves the canvas to the point's screen position and scale, then lets <paramref name="draw"/> draw around the origin.</summary>
        public static void DrawPointStyle(SKCanvas canvas, Viewport viewport, double x, double y, BasePointStyle style,
            RenderService renderService, float opacity, Action<SKCanvas, BasePointStyle, RenderService, float> draw)
        {
            var screen = viewport.WorldToScreen(new MPoint(x, y));
            canvas.Save();
            canvas.Translate((float)screen.X, (float)screen.Y);
            canvas.Scale((float)style.SymbolScale);
            draw(canvas, style, renderService, opacity);
            canvas.Restore();
        }
    }

    public static class ImageStyleRenderer
    {
        public static void DrawSKImage(SKCanvas canvas, SKImage image, float opacity)
        {
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1))) };
            canvas.DrawImage(image, -image.Width / 2f, -image.Height / 2f, new SKSamplingOptions(SKFilterMode.Linear), paint);
        }
    }
}

namespace Mapsui.UI.Maui
{
    public class MapControl : Microsoft.Maui.Controls.View, IDisposable
    {
        public Map Map { get; } = new();

        /// <summary>The host's part: layout gives the control its size.</summary>
        public void SetSize(double width, double height) => Map.Navigator.SetSize(width, height);

        /// <summary>The host's part: a tap or long press at a screen position raises Map.Tapped.</summary>
        public void Tap(ScreenPosition position, GestureType gestureType)
        {
            var viewport = Map.Navigator.Viewport;
            Map.OnTapped(new MapEventArgs(position, viewport.ScreenToWorld(position), gestureType, viewport));
        }

        /// <summary>The host's part: draws the map's layers onto a canvas of the control's size.</summary>
        public void Render(SKCanvas canvas) => MapRenderer.Render(canvas, Map.Navigator.Viewport, Map.Layers);

        public void Dispose() => Map.Dispose();
    }
}

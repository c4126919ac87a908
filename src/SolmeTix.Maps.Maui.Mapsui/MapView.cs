/*
 * Hosts a Mapsui MapControl for an attached map frame, and builds or tears it down as the view
 * loads, unloads, changes handler, or its window stops and resumes. Start builds a control only
 * when the view is not disposed, is loaded, is not stopped, has a handler and a frame, and has no
 * control yet. It then inserts layers from Source for the current Theme, applies gesture locks and
 * hands the control to a MapSession, which calls back through the IMapSurface members for pins,
 * cluster styles, padding and dispatch. Stop saves the viewport and rotation and disposes the
 * session, layers, control and image cache, so a later Start can restore the view if the frame's
 * camera is unchanged. A camera request raised before the first session exists is held and
 * replayed once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui.Internal;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Rendering.Skia;
using Mapsui.Styles;
using MapControl = Mapsui.UI.Maui.MapControl;

namespace SolmeTix.Maps.Maui.Mapsui
{
    /// <summary>A Mapsui-backed SolmeTix map surface.</summary>
    public sealed class MapView : ContentView, Internal.IMapSurface, IDisposable

    {
        public static readonly BindableProperty SourceProperty;
        public static readonly BindableProperty ThemeProperty;
        public static readonly BindableProperty FollowApplicationThemeProperty;
        public static readonly BindableProperty ItemTemplateProperty;
        public static readonly BindableProperty IsScrollEnabledProperty;
        public static readonly BindableProperty IsZoomEnabledProperty;
        public static readonly BindableProperty IsRotationEnabledProperty;

        /// <summary>
        /// While a control exists, holds the MapControl at index 0 with the attribution stack added
        /// after it, so the labels draw above the map; it is empty otherwise.
        /// </summary>
        private readonly Grid _layout;
        private readonly VerticalStackLayout _attribution;
        private MapControl? _control;
        private readonly PinImageCache _images;
        private MapLayerSet? _layers;
        private IMapFrame? _frame;
        private MapSession? _session;
        /// <summary>
        /// Interactive frame whose CameraRequested events are captured until a session starts;
        /// _pendingCamera keeps only the most recent request.
        /// </summary>
        private IMapInteractionFrame? _waitingFrame;
        private MapCameraRequestEventArgs? _pendingCamera;
        private bool _disposed;
        private bool _loaded;
        /// <summary>
        /// Set while the window is stopped, so Loaded or handler events cannot rebuild the control
        /// until the window resumes or the view loads again.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Rotation of the last disposed control, reapplied to the next one; Detach resets it to
        /// zero.
        /// </summary>
        private double _rotation;
        /// <summary>
        /// Viewport saved by Stop, together with the frame's Center, ZoomLevel and ViewPort at that
        /// moment; Start reuses it only if all three still match.
        /// </summary>
        private global::Mapsui.Viewport? _savedViewport;
        private Location _savedCenter;
        private int _savedZoom;
        private LocationRect _savedRegion;
        /// <summary>
        /// Non-null means host events are subscribed, which SubscribeHostEvents checks to avoid
        /// adding duplicate handlers.
        /// </summary>
        private Microsoft.Maui.Controls.Application? _application;
        private Microsoft.Maui.Controls.Window? _window;

        static MapView()
        {
            // Source and Theme changes rebuild only the layer stack, and ReplaceLayers does
            // nothing until a control exists.
            SourceProperty = BindableProperty.Create(nameof(Source), typeof(MapSource), typeof(MapView), null, BindingMode.OneWay,
                propertyChanged: (b, _, _) => ((MapView)b).ReplaceLayers());
            ThemeProperty = BindableProperty.Create(nameof(Theme), typeof(MapTheme), typeof(MapView), MapTheme.Light, BindingMode.OneWay,
                propertyChanged: (b, _, _) => ((MapView)b).ReplaceLayers());
            // Turning this on copies the application theme into Theme, which rebuilds the layers
            // if the value changed; turning it off leaves Theme as it is.
            FollowApplicationThemeProperty = BindableProperty.Create(nameof(FollowApplicationTheme), typeof(bool), typeof(MapView), true, BindingMode.OneWay,
                propertyChanged: (b, _, _) => ((MapView)b).ApplyApplicationTheme());
            // Pins are built from the template only in CreatePin, so a new template takes effect
            // through Restart, which disposes the session and creates a new one.
            ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(MapView), null, BindingMode.OneWay,
                propertyChanged: (b, _, _) => ((MapView)b).Restart());
            IsScrollEnabledProperty = GestureProperty(nameof(IsScrollEnabled));
            IsZoomEnabledProperty = GestureProperty(nameof(IsZoomEnabled));
            IsRotationEnabledProperty = GestureProperty(nameof(IsRotationEnabled));
            // Registered once per process in the static constructor; pin visuals that carry an
            // image are drawn with PinImageStyle through this renderer.
            global::Mapsui.Rendering.Skia.MapRenderer.RegisterStyleRenderer(typeof(Internal.PinImageStyle), new Internal.PinImageRenderer());
        }

        public MapView()
        {
            _layout = new Grid();
            _attribution = new VerticalStackLayout();
            _images = new PinImageCache();
            // The fill is used only when ClusterStyleFactory is unset; the text color is always
            // used for the count label.
            ClusterColor = new global::Mapsui.Styles.Color(40, 100, 210, 255);
            ClusterTextColor = global::Mapsui.Styles.Color.White;
            Content = _layout;
            // These four handlers drive the control lifecycle; Dispose removes them.
            Loaded += LoadedView;
            Unloaded += UnloadedView;
            HandlerChanging += ChangingHandler;
            HandlerChanged += ChangedHandler;
        }

        private static BindableProperty GestureProperty(string name) =>
            BindableProperty.Create(name, typeof(bool), typeof(MapView), true, BindingMode.OneWay,
                propertyChanged: (b, _, _) => ((MapView)b).UpdateGestures());

        /// <summary>
        /// The source of Mapsui layers.
        /// </summary>
        public MapSource? Source
        {
            get => (MapSource?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// The explicit layer-source theme.
        /// </summary>
        /// <remarks>
        /// Follows the application theme by default.
        /// </remarks>
        public MapTheme Theme
        {
            get => (MapTheme)GetValue(ThemeProperty);
            set => SetValue(ThemeProperty, value);
        }

        /// <summary>
        /// Follows the application theme.
        /// </summary>
        /// <remarks>
        /// This is enabled by default.
        /// </remarks>
        public bool FollowApplicationTheme
        {
            get => (bool)GetValue(FollowApplicationThemeProperty);
            set => SetValue(FollowApplicationThemeProperty, value);
        }

        /// <summary>
        /// Gets or sets the template used for map pins.
        /// </summary>
        public DataTemplate? ItemTemplate
        {
            get => (DataTemplate?)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        /// <summary>
        /// Gets or sets whether panning is enabled.
        /// </summary>
        public bool IsScrollEnabled
        {
            get => (bool)GetValue(IsScrollEnabledProperty);
            set => SetValue(IsScrollEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets whether zooming is enabled.
        /// </summary>
        public bool IsZoomEnabled
        {
            get => (bool)GetValue(IsZoomEnabledProperty);
            set => SetValue(IsZoomEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets whether rotation is enabled.
        /// </summary>
        public bool IsRotationEnabled
        {
            get => (bool)GetValue(IsRotationEnabledProperty);
            set => SetValue(IsRotationEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets the cluster style factory.
        /// </summary>
        public Func<int, System.Collections.Generic.IEnumerable<IStyle>>? ClusterStyleFactory { get; set; }
        /// <summary>Gets or sets the cluster background color.</summary>
        public global::Mapsui.Styles.Color ClusterColor { get; set; }
        /// <summary>Gets or sets the cluster text color.</summary>
        public global::Mapsui.Styles.Color ClusterTextColor { get; set; }

        /// <summary>Regenerates cluster styles. Call after changing the factory, colors, or styles they read.</summary>
        public void RefreshClusterStyle() => _session?.Rebuild();

        internal void Attach(IMapFrame frame)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Detaching first drops the previous frame's session, host events and saved viewport
            // before the new frame is stored.
            Detach();
            _frame = frame;
            // Only interactive frames raise camera requests; one raised before Start creates a
            // session is kept in _pendingCamera.
            if (frame is IMapInteractionFrame interactive)
            {
                _waitingFrame = interactive;
                interactive.CameraRequested += CaptureInitialCamera;
            }
            // When not yet loaded, LoadedView subscribes later instead.
            if (_loaded) SubscribeHostEvents();
            Start();
        }

        internal void Detach()
        {
            // Stop runs while _frame is still set, because it reads the frame's camera to save the
            // viewport.
            Stop();
            UnsubscribeHostEvents();
            _frame = null;
            // Clearing the saved viewport and rotation makes the next frame start from its own
            // camera with no rotation.
            _savedViewport = null;
            _rotation = 0;
        }

        private void CaptureInitialCamera(object? sender, MapCameraRequestEventArgs request)
        {
            // Ignores requests from any frame other than the one currently being waited on.
            if (sender == _waitingFrame)
                _pendingCamera = request;
        }

        private void StopWaitingForCamera()
        {
            if (_waitingFrame is not null) _waitingFrame.CameraRequested -= CaptureInitialCamera;
            _waitingFrame = null;
        }

        private void LoadedView(object? sender, EventArgs e)
        {
            // Repeated Loaded events are ignored until an Unloaded resets the flag.
            if (_loaded) return;
            _loaded = true;
            // A fresh load clears any stopped state left by an earlier window stop.
            _stopped = false;
            SubscribeHostEvents();
            ApplyApplicationTheme();
            Start();
        }

        private void SubscribeHostEvents()
        {
            // Without a frame nothing is subscribed, and existing subscriptions are not doubled.
            if (_frame is null || _application is not null || _window is not null) return;
            _application = Microsoft.Maui.Controls.Application.Current;
            if (_application is not null)
                _application.RequestedThemeChanged += ApplicationThemeChanged;
            // Window is null while the view is not in a window, in which case stop and resume
            // events are not tracked.
            _window = Window;
            if (_window is not null)
            {
                _window.Stopped += WindowStopped;
                _window.Resumed += WindowResumed;
            }
        }

        private void UnloadedView(object? sender, EventArgs e)
        {
            _loaded = false;
            UnsubscribeHostEvents();
            Stop();
        }

        private void UnsubscribeHostEvents()
        {
            if (_application is not null)
                _application.RequestedThemeChanged -= ApplicationThemeChanged;
            if (_window is not null)
            {
                _window.Stopped -= WindowStopped;
                _window.Resumed -= WindowResumed;
            }
            _application = null;
            _window = null;
        }

        private void ChangingHandler(object? sender, HandlerChangingEventArgs e)
        {
            // The first handler arriving has no control to stop; only replacing or removing a
            // handler tears the control down.
            if (e.OldHandler is null) return;
            Stop();
            UnsubscribeHostEvents();
        }

        private void ChangedHandler(object? sender, EventArgs e)
        {
            // If the handler was removed, Handler is null and Start returns without building
            // anything.
            if (_loaded && Handler is not null) SubscribeHostEvents();
            Start();
        }

        private void WindowStopped(object? sender, EventArgs e)
        {
            // Marking stopped before Stop keeps other lifecycle events from rebuilding the control
            // in the background.
            _stopped = true;
            Stop();
        }

        private void WindowResumed(object? sender, EventArgs e)
        {
            _stopped = false;
            Start();
        }

        private void ApplicationThemeChanged(object? sender, AppThemeChangedEventArgs e) => ApplyApplicationTheme();

        private void ApplyApplicationTheme()
        {
            // A dark application theme maps to Dark; light or unspecified maps to Light. Setting
            // the same value again does not rebuild the layers.
            if (FollowApplicationTheme)
                Theme = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark ? MapTheme.Dark : MapTheme.Light;
        }

        private void Start()
        {
            // Each condition must hold; for example, a frame attached before the view loads waits
            // here until LoadedView calls Start.
            if (_disposed || !_loaded || _stopped || Handler is null || _frame is null || _control is not null) return;
            ApplyApplicationTheme();
            _control = new MapControl();
            // Inserting at index 0 and appending the attribution afterwards keeps the labels above
            // the map.
            _layout.Children.Insert(0, _control);
            _layout.Children.Add(_attribution);
            try
            {
                // These bounds are the full Web Mercator extent in meters, so panning cannot leave
                // the projected world.
                _control.Map.Navigator.OverridePanBounds = new MRect(-20037508.342789244, -20037508.342789244, 20037508.342789244, 20037508.342789244);
                // Reapplies the rotation saved from the previous control.
                _control.Map.Navigator.RotateTo(_rotation, -1);
                // Source and Theme changes made while no control existed are applied here.
                ReplaceLayers();
                UpdateGestures();
                // Example: if the frame's Center changed while stopped, viewport is null and the
                // session starts from the frame's camera instead of the saved view.
                global::Mapsui.Viewport? viewport = _frame.Center == _savedCenter &&
                                                 _frame.ZoomLevel == _savedZoom &&
                                                 _frame.ViewPort == _savedRegion
                    ? _savedViewport
                    : null;
                _session = new MapSession(this, _frame, viewport);
                // Later camera requests are no longer captured here once a session exists.
                StopWaitingForCamera();
                // A request captured before the session existed is replayed once, then cleared.
                if (_pendingCamera is not null)
                {
                    _session.RequestCamera(_pendingCamera);
                    _pendingCamera = null;
                }
            }
            catch
            {
                // A failed start is torn down so no half-built control remains, then the exception
                // is rethrown.
                Stop();
                throw;
            }
        }

        private void Stop()
        {
            StopWaitingForCamera();
            _pendingCamera = null;
            // A viewport is saved only from a control that has been laid out (width above zero);
            // otherwise the earlier saved viewport is kept.
            if (_control is not null && _frame is not null && _control.Map.Navigator.Viewport.Width > 0)
            {
                _savedViewport = _control.Map.Navigator.Viewport;
                _savedCenter = _frame.Center;
                _savedZoom = _frame.ZoomLevel;
                _savedRegion = _frame.ViewPort;
            }
            _session?.Dispose();
            _session = null;
            if (_control is null) return;
            // Read before the control is disposed, so the next Start can reapply it.
            _rotation = _control.Map.Navigator.Viewport.Rotation;
            RemoveLayers();
            // Layers are removed and pending fetches aborted before the control is disposed; the
            // image cache and attribution labels are cleared with it.
            _control.Map.AbortFetch();
            _layout.Children.Clear();
            _control.Dispose();
            _control = null;
            _images.Dispose();
            _attribution.Children.Clear();
        }

        private void Restart()
        {
            // If any Start condition fails, the view stays without a control until a later
            // lifecycle event calls Start.
            Stop();
            Start();
        }

        private void RemoveLayers()
        {
            if (_layers is null || _control is null) return;
            // Removes only the layers this view inserted, leaving any other layers in the map,
            // then disposes the set.
            foreach (var layer in _layers.Layers)
                _control.Map.Layers.Remove(layer);
            _layers.Dispose();
            _layers = null;
        }

        private void ReplaceLayers()
        {
            if (_control is null) return;
            // The new set is created before the old one is removed, so if CreateLayers throws, the
            // old layers stay in place.
            var layers = Source?.CreateLayers(Theme);
            RemoveLayers();
            _layers = layers;
            var map = _control.Map;
            if (layers is not null)
                map.Layers.Insert(0, layers.Layers, 0);
            // Resolution falls as zoom rises, so MaxZoom gives the lower bound; with no layers the
            // range is zoom 0 to 20.
            map.Navigator.OverrideZoomBounds = new MMinMax(MapMath.Resolution(layers?.MaxZoom ?? 20), MapMath.Resolution(layers?.MinZoom ?? 0));
            _attribution.Children.Clear();
            foreach (var layer in layers?.Layers ?? System.Array.Empty<ILayer>())
            {
                var attribution = layer.Attribution;
                // Layers with blank attribution text get no label; labels follow layer order.
                if (string.IsNullOrWhiteSpace(attribution.Text)) continue;
                var label = new Label { Text = attribution.Text, FontSize = 11, Padding = new Thickness(4, 2), TextColor = Colors.Black };
                // Only absolute http or https URLs make the label tappable; other URLs leave plain
                // text.
                if (Uri.TryCreate(attribution.Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                    label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Launcher.Default.TryOpenAsync(uri)) });
                _attribution.Children.Add(label);
            }
            map.Refresh();
        }

        private void UpdateGestures()
        {
            if (_control is null) return;
            var navigator = _control.Map.Navigator;
            // Each lock is the inverse of its flag; before a control exists nothing is set, and
            // Start applies them later.
            navigator.PanLock = !IsScrollEnabled;
            navigator.ZoomLock = !IsZoomEnabled;
            navigator.RotationLock = !IsRotationEnabled;
        }

        /// <summary>
        /// Valid only between Start and Stop, while a control exists.
        /// </summary>
        global::Mapsui.Map Internal.IMapSurface.Map => _control.Map;

        void Internal.IMapSurface.Dispatch(Action action)
        {
            // Runs inline on the UI thread; otherwise the action is queued and runs after this
            // call returns.
            if (Dispatcher.IsDispatchRequired)
                Dispatcher.Dispatch(action);
            else
                action();
        }

        /// <summary>
        /// Keeps attribution 4 units inside the session's padding; for example, a top padding of 50
        /// gives a top margin of 54.
        /// </summary>
        void Internal.IMapSurface.SetPadding(SolmeTix.Maps.Core.MapViewportPadding padding) =>
            _attribution.Margin = new Thickness(padding.Left + 4, padding.Top + 4, padding.Right + 4, padding.Bottom + 4);

        Internal.IPinVisual Internal.IMapSurface.CreatePin(Core.IMapPinFrame frame, Action changed)
        {
            // A DataTemplateSelector picks a template per pin frame; a plain template is used as
            // is.
            var declaredTemplate = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(frame, this) : ItemTemplate;
            var view = declaredTemplate?.CreateContent() as MapPin;
            if (view is null)
            {
                // A declared template that produces anything other than a MapPin is rejected; with
                // no template a default MapPin is used.
                if (declaredTemplate is not null)
                    throw new InvalidOperationException("MapView.ItemTemplate must create a MapPin.");
                view = new MapPin();
            }
            return new PinVisual(view, frame, changed, this);
        }

        System.Collections.Generic.IEnumerable<global::Mapsui.Styles.IStyle> Internal.IMapSurface.ClusterStyles(int count)
        {
            // Factory output replaces only the default circle symbol; the count label is appended
            // in every case.
            var custom = ClusterStyleFactory?.Invoke(count);
            if (custom is null)
                yield return new global::Mapsui.Styles.SymbolStyle
                {
                    Fill = new global::Mapsui.Styles.Brush(ClusterColor),
                    Outline = new global::Mapsui.Styles.Pen(global::Mapsui.Styles.Color.White, 2),
                    SymbolScale = 1.25
                };
            else
            {
                foreach (var style in custom)
                    yield return style;
            }
            yield return new global::Mapsui.Styles.LabelStyle
            {
                // Invariant culture keeps the count as plain digits, for example 1200 rather than
                // 1,200.
                Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ForeColor = ClusterTextColor,
                BackColor = null,
                Halo = null,
                HorizontalAlignment = global::Mapsui.Styles.LabelStyle.HorizontalAlignmentEnum.Center,
                VerticalAlignment = global::Mapsui.Styles.LabelStyle.VerticalAlignmentEnum.Center,
                CollisionDetection = false
            };
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (_disposed) return;
            _disposed = true;
            // Runs the unload path, which unsubscribes host events and tears down the control,
            // before the lifecycle handlers are removed.
            UnloadedView(this, EventArgs.Empty);
            _frame = null;
            Loaded -= LoadedView;
            Unloaded -= UnloadedView;
            HandlerChanging -= ChangingHandler;
            HandlerChanged -= ChangedHandler;
        }

        /// <summary>
        /// Keeps one Mapsui PointFeature in step with a MapPin view and its pin frame. Position
        /// comes from the frame, and style comes from the pin's image and scale. Images are taken
        /// from the owner's cache and released when replaced or disposed.
        /// </summary>
        private sealed class PinVisual : IPinVisual, IDisposable
        {
            private readonly MapPin _pin;
            private readonly IMapPinFrame _frame;
            private readonly Action _changed;
            private readonly MapView _owner;
            private bool _disposed;
            private MapIcon? _image;
            private SkiaSharp.SKImage? _decodedImage;
            /// <summary>
            /// -1 never equals a real scale, so the first Update always builds a style.
            /// </summary>
            private double _scale = -1;

            /// <summary>
            /// A clusterable frame's own flag wins over the pin's property.
            /// </summary>
            public bool CanCluster => _frame is IClusterableMapPinFrame clusterable
                ? clusterable.IsClusteringEnabled
                : _pin.IsClusteringEnabled;

            /// <summary>
            /// Starts at 0,0 until Update projects a valid location.
            /// </summary>
            public PointFeature Feature { get; } = new PointFeature(0, 0);

            internal PinVisual(MapPin pin, IMapPinFrame frame, Action changed, MapView owner)
            {
                _pin = pin;
                _frame = frame;
                _changed = changed;
                _owner = owner;
                // The frame becomes the binding context so template bindings resolve against it.
                pin.BindingContext = frame;
                try
                {
                    FrameBinder.Bind(pin, frame);
                    pin.PropertyChanged += Changed;
                    Feature.Data = frame;
                    Update();
                }
                catch
                {
                    // Any failure undoes the partial setup through Dispose before rethrowing.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Pin property changes are marshalled to the UI thread, and Update then notifies the
            /// owner through _changed.
            /// </summary>
            private void Changed(object? sender, PropertyChangedEventArgs e) =>
                ((IMapSurface)_owner).Dispatch(() =>
                {
                    // A queued callback can run after Dispose, so it checks the flag first.
                    if (_disposed) return;
                    Update();
                    _changed();
                });

            public void Update()
            {
                // An invalid location leaves the feature at its last position.
                if (MapMath.IsValid(_frame.Location))
                {
                    var point = MapMath.Project(_frame.Location);
                    Feature.CoordinateVisitor((_, _, set) => set(point.X, point.Y));
                }
                // The style is rebuilt only when the scale or the image instance changes.
                if (_scale != _pin.Scale || !ReferenceEquals(_image, _pin.Image))
                {
                    if (!ReferenceEquals(_image, _pin.Image))
                    {
                        // The new image is acquired and stored before the previous one is
                        // released.
                        var decoded = _pin.Image is null ? null : _owner._images.Acquire(_pin.Image);
                        var previous = _image;
                        _image = _pin.Image;
                        _decodedImage = decoded;
                        if (previous is not null)
                            _owner._images.Release(previous);
                    }
                    _scale = _pin.Scale;
                    // An image is drawn through the registered PinImageStyle; otherwise a blue
                    // symbol with the same scale is used.
                    IStyle style = _image is not null
                        ? new PinImageStyle(_decodedImage) { SymbolScale = _scale }
                        : new SymbolStyle
                        {
                            Fill = new global::Mapsui.Styles.Brush(new global::Mapsui.Styles.Color(40, 100, 210, 255)),
                            SymbolScale = _scale
                        };
                    Feature.Styles = new List<IStyle> { style };
                }
                // Marks the feature modified on every Update, including changes that touch only
                // the location.
                Feature.Modified();
            }

            public void Dispose()
            {
                // Guarding here means the image is released at most once.
                if (_disposed) return;
                _disposed = true;
                _pin.PropertyChanged -= Changed;
                FrameBinder.Unbind(_pin);
                _pin.BindingContext = null;
                // Empty styles and null data leave the feature drawing nothing and holding no
                // reference to the frame.
                Feature.Styles = new List<IStyle>();
                Feature.Data = null;
                if (_image is not null)
                    _owner._images.Release(_image);
                _image = null;
                _decodedImage = null;
            }
        }
    }
}

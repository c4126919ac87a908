// Stand-in for Microsoft.Maui.Controls, Microsoft.Maui.Core and SkiaSharp.Views.Maui.Controls, which NuGet here does not
// serve: the element tree, bindable properties and the controls that MapView uses. No MAUI platform runs here, so nothing
// is laid out or drawn, and the host's part (Loaded, Unloaded, Stopped, Resumed) is a public call on the element.
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiAppBuilder { }

    public static class MauiApp
    {
        public static MauiAppBuilder CreateBuilder() => new();
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>No Skia views to register here: the map control is drawn through Mapsui's MapRenderer.</summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}

namespace Microsoft.Maui.Controls
{
    public enum BindingMode { OneWay }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object? oldValue, object? newValue);

        private BindableProperty(string propertyName, object? defaultValue, BindingPropertyChangedDelegate? propertyChanged)
        {
            PropertyName = propertyName;
            DefaultValue = defaultValue;
            PropertyChanged = propertyChanged;
        }

        public string PropertyName { get; }
        public object? DefaultValue { get; }
        internal BindingPropertyChangedDelegate? PropertyChanged { get; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null) =>
            new(propertyName, defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null), propertyChanged);
    }

    /// <summary>Runs actions on the synchronization context that created its element, as MAUI's UI-thread dispatcher does.</summary>
    public sealed class Dispatcher
    {
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        public bool IsDispatchRequired => _context is not null && SynchronizationContext.Current != _context;

        public bool Dispatch(Action action)
        {
            if (IsDispatchRequired) _context!.Post(_ => action(), null);
            else action();
            return true;
        }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        private readonly Dictionary<BindableProperty, object?> _values = new();

        public event PropertyChangedEventHandler? PropertyChanged;
        public Dispatcher Dispatcher { get; } = new();
        public object? BindingContext { get; set; }

        public object GetValue(BindableProperty property) =>
            (_values.TryGetValue(property, out var value) ? value : property.DefaultValue)!;

        public void SetValue(BindableProperty property, object? value)
        {
            var old = GetValue(property);
            if (Equals(old, value)) return;
            _values[property] = value;
            property.PropertyChanged?.Invoke(this, old, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.PropertyName));
        }
    }

    public sealed class HandlerChangingEventArgs(object? oldHandler, object? newHandler) : EventArgs
    {
        public object? OldHandler { get; } = oldHandler;
        public object? NewHandler { get; } = newHandler;
    }

    public class Element : BindableObject
    {
        private object? _handler;

        public Element? Parent { get; set; }
        public event EventHandler<HandlerChangingEventArgs>? HandlerChanging;
        public event EventHandler? HandlerChanged;

        /// <summary>The platform handler; the host sets it when it realizes the element.</summary>
        public object? Handler
        {
            get => _handler;
            set
            {
                if (value == _handler) return;
                HandlerChanging?.Invoke(this, new HandlerChangingEventArgs(_handler, value));
                _handler = value;
                HandlerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected T? Adopt<T>(T? child) where T : Element
        {
            if (child is not null) child.Parent = this;
            return child;
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public Window? Window => Parent as Window ?? (Parent as VisualElement)?.Window;
        public event EventHandler? Loaded, Unloaded;

        /// <summary>The host's part: the platform raises Loaded when the element enters a window's visual tree.</summary>
        public void SendLoaded() => Loaded?.Invoke(this, EventArgs.Empty);

        /// <summary>The host's part: the platform raises Unloaded when the element leaves the visual tree.</summary>
        public void SendUnloaded() => Unloaded?.Invoke(this, EventArgs.Empty);
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }
        public IList<TapGestureRecognizer> GestureRecognizers { get; } = new List<TapGestureRecognizer>();
    }

    public class ContentView : View
    {
        public View? Content { get; set => field = Adopt(value); }
    }

    public abstract class Layout : View
    {
        public IList<View> Children { get; } = new List<View>();
    }

    public class Grid : Layout { }

    public class VerticalStackLayout : Layout { }

    public class Label : View
    {
        public string? Text { get; set; }
        public double FontSize { get; set; }
        public Thickness Padding { get; set; }
        public Graphics.Color? TextColor { get; set; }
    }

    public sealed class TapGestureRecognizer
    {
        public ICommand? Command { get; set; }
    }

    public sealed class Command(Action execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }

    public class DataTemplate(Func<object>? loadTemplate = null)
    {
        public object? CreateContent() => loadTemplate?.Invoke();
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public abstract DataTemplate SelectTemplate(object item, BindableObject container);
    }

    public sealed class AppThemeChangedEventArgs(AppTheme requestedTheme) : EventArgs
    {
        public AppTheme RequestedTheme { get; } = requestedTheme;
    }

    public class Application
    {
        private AppTheme _userAppTheme;

        public static Application? Current { get; set; }
        public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;

        /// <summary>The user's theme if set, else the platform's, which is light here.</summary>
        public AppTheme RequestedTheme => _userAppTheme is AppTheme.Unspecified ? AppTheme.Light : _userAppTheme;

        public AppTheme UserAppTheme
        {
            get => _userAppTheme;
            set { _userAppTheme = value; RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme)); }
        }
    }

    public class ContentPage : VisualElement
    {
        public View? Content { get; set => field = Adopt(value); }
    }

    public class Window : Element
    {
        public Window(ContentPage page) => Page = Adopt(page)!;

        public ContentPage Page { get; }
        public event EventHandler? Stopped, Resumed;

        /// <summary>The host's part: the platform raises Stopped when the app goes to the background.</summary>
        public void SendStopped() => Stopped?.Invoke(this, EventArgs.Empty);

        /// <summary>The host's part: the platform raises Resumed when the app comes back.</summary>
        public void SendResumed() => Resumed?.Invoke(this, EventArgs.Empty);
    }
}

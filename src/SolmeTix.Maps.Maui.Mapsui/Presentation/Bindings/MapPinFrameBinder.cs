/*
 * Copies a pin frame's Location and, for clusterable frames, its clustering flag onto a MapPin,
 * first when bound and again on each frame property change. Changes from other threads are
 * dispatched to the view's dispatcher. A generation counter, incremented on every Bind and Unbind,
 * makes stale callbacks do nothing.
 */
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui;
using Mapsui;
using Mapsui.Layers;
using MapView = SolmeTix.Maps.Maui.Mapsui.MapView;

namespace SolmeTix.Maps.Maui.Mapsui.Presentation.Bindings
{
    public sealed class MapPinFrameBinder : BindingController<MapPin, IMapPinFrame>
    {
        private int _generation;

        protected override void Bind()
        {
            var generation = Interlocked.Increment(ref _generation);
            SubscribeOnPropertyChanged(Frame, _ =>
            {
                var view = View;
                if (view is null)
                    return;
                if (view.Dispatcher.IsDispatchRequired)
                    view.Dispatcher.Dispatch(Refresh);
                else
                    Refresh();
            });
            Update();

            void Refresh()
            {
                // Example: Bind sets generation 1, a refresh is queued, then Unbind sets 2, so the
                // queued Refresh sees 1 ≠ 2 and skips.
                if (generation == _generation && IsBinded)
                    Update();
            }
        }

        protected override void Unbind() => Interlocked.Increment(ref _generation);

        private void Update()
        {
            View.Location = Frame.Location;
            if (Frame is IClusterableMapPinFrame clusterable)
                View.IsClusteringEnabled = clusterable.IsClusteringEnabled;
        }
    }
}

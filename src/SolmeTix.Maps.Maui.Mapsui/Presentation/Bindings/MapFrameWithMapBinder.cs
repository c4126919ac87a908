/*
 * Connects a map frame to a MapView: binding attaches the frame, which may build the control, and
 * unbinding detaches it, discarding its saved viewport and rotation.
 */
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
    public sealed class MapFrameWithMapBinder : BindingController<MapView, IMapFrame>
    {
        protected override void Bind() => View.Attach(Frame);
        protected override void Unbind() => View.Detach();
    }
}

/*
 * Exposes the inherited Android resource designer members under this namespace, adding nothing of
 * its own.
 */
namespace SolmeTix.Maps.Maui.Mapsui
{
    public class Resource : global::_Microsoft.Android.Resource.Designer.Resource
    {

    }
}

/*
 * Two theme choices for the map, Light and Dark.
 */
namespace SolmeTix.Maps.Maui.Mapsui
{
	public enum MapTheme
	{
		Light,
		Dark
	}
}

// Stand-in for Xamarin.Forms.Maps: a map view that holds its region and its pins (no map tiles are
// drawn here); the screen shows its centre and pins.
using System.Collections.Generic;

namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
        }

        public Position Center { get; }
    }

    public class Pin
    {
        public string Label { get; set; }
        public Position Position { get; set; }
    }

    public class Map : View
    {
        public Map(MapSpan region)
        {
            VisibleRegion = region;
        }

        public MapSpan VisibleRegion { get; }
        public MapType MapType { get; set; }
        public bool IsShowingUser { get; set; }
        public IList<Pin> Pins { get; } = new List<Pin>();
    }
}

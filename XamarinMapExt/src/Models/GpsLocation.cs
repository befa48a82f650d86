using System;

namespace XamarinMapExt.Models
{
    /// <summary>
    /// Used to store a location shared between several map providers.
    /// </summary>
    public class GpsLocation
    {
        /// <summary>
        /// Latitude and Longitude have no range check; any double is stored as given.
        /// </summary>
        public Double Latitude { get; set; }

        public Double Longitude { get; set; }

        public Double Speed { get; set; }

        /// <summary>
        /// Whether this time is local or UTC is left to the caller; nothing here sets its Kind.
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// In metres; 0 if not available
        /// </summary>
        public Double Altitude { get; set; }

        /// <summary>
        /// DegreeAngle clockwise from North in degrees; 0 if not available
        /// </summary>
        public Double Heading { get; set; }

        /// <summary>
        /// In metres; 0 if not available
        /// </summary>
        public Double Accuracy { get; set; }

        /// <summary>
        /// Splits the coordinate named "Latitude" or "Longitude" into degrees (with its sign),
        /// minutes and seconds.
        /// </summary>
        public void ConvertDegreeToDegMinSec(String coordinate, out int degrees, out int minutes, out double seconds)
        {
            double value = coordinate == "Latitude" ? Latitude : Longitude;
            degrees = (int)value;
            double rest = Math.Abs(value - degrees) * 60;
            minutes = (int)rest;
            seconds = Math.Round((rest - minutes) * 60, 2);
        }
    }
}

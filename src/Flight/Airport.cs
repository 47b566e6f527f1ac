using System;
using System.Collections.Generic;
using System.Linq;

namespace VelleBex.Flight
{
    public sealed class Stand
    {
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    /// <summary>One landing direction: its threshold, true heading and runway length.</summary>
    public sealed class RunwayEnd
    {
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Hdg { get; set; }
        public double LengthM { get; set; }

        /// <summary>
        /// Metres along the landing direction from the threshold (negative before it) and across
        /// the centreline (positive to the right), on flat-earth metres of 111120 m a degree.
        /// </summary>
        public void Place(double lat, double lon, out double along, out double cl)
        {
            double dn = (lat - Lat) * 111120, de = (lon - Lon) * 111120 * Math.Cos(Lat * Math.PI / 180);
            double h = Hdg * Math.PI / 180;
            along = dn * Math.Cos(h) + de * Math.Sin(h);
            cl = de * Math.Cos(h) - dn * Math.Sin(h);
        }
    }

    public sealed class AirportInfo
    {
        public string Icao { get; set; }
        public List<RunwayEnd> Ends { get; set; } = new List<RunwayEnd>();
        public List<Stand> Stands { get; set; } = new List<Stand>();

        /// <summary>Signed difference of two headings, in −180…180.</summary>
        public static double Diff(double a, double b) => ((a - b) % 360 + 540) % 360 - 180;

        /// <summary>
        /// Of the ends within 30° of the heading, the one whose centreline passes nearest; null
        /// when none is.
        /// </summary>
        public RunwayEnd Best(double lat, double lon, double hdg)
        {
            RunwayEnd best = null;
            double bestCl = double.MaxValue;
            foreach (var e in Ends.Where(e => Math.Abs(Diff(hdg, e.Hdg)) <= 30))
            {
                e.Place(lat, lon, out _, out var cl);
                if (Math.Abs(cl) < bestCl) { best = e; bestCl = Math.Abs(cl); }
            }
            return best;
        }

        /// <summary>The nearest stand's name within <paramref name="maxNm"/>, else null.</summary>
        public string NearestStand(double lat, double lon, double maxNm)
        {
            var s = Stands.OrderBy(x => Tracker.Nm(lat, lon, x.Lat, x.Lon)).FirstOrDefault();
            return s != null && Tracker.Nm(lat, lon, s.Lat, s.Lon) <= maxNm ? s.Name : null;
        }
    }
}

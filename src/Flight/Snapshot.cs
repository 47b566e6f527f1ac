/*
 * Plain data types that capture an in-progress flight so it can be saved and resumed later. They
 * hold phase, position, elapsed times, event times, distance, fuel, landing counts, scoring hits,
 * log entries and free-form fields. Recovery.Decide reads SavedAt, LastLat, LastLon, AtcModel and
 * ProfileName to decide whether a resume is allowed. Every member is a public get/set property, so
 * any code holding a snapshot can change it.
 */
using System;
using System.Collections.Generic;

namespace VelleBex.Flight
{
    /// <summary>
    /// One timestamped log entry with a category and its text.
    /// </summary>
    public sealed class SnapLog { public DateTime At { get; set; } public string Cat { get; set; } public string Text { get; set; } }
    /// <summary>
    /// One scored item: its text and the points attached to it.
    /// </summary>
    public sealed class SnapHit { public string Text { get; set; } public int Points { get; set; } }

    public sealed class FlightSnap
    {
        /// <summary>
        /// Recovery subtracts this from the caller's now, so both must come from the same clock.
        /// </summary>
        public DateTime SavedAt { get; set; }
        public string Phase { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Recovery prefers this for the same-aircraft check and uses ProfileName only when this or
        /// the live value is blank.
        /// </summary>
        public string AtcModel { get; set; }
        public string ProfileName { get; set; }
        /// <summary>
        /// Together with LastLon, this is the position Recovery measures against the live one with
        /// Tracker.Nm.
        /// </summary>
        public double LastLat { get; set; }
        public double LastLon { get; set; }
        public double LastAlt { get; set; }
        public double BlockSec { get; set; }
        public double FlightSec { get; set; }
        public double PausedSec { get; set; }
        public double OutageSec { get; set; }
        /// <summary>
        /// The nullable times can be null for events that have not been recorded.
        /// </summary>
        public DateTime? BlockOff { get; set; }
        public DateTime? BlockOn { get; set; }
        public DateTime? TakeOff { get; set; }
        public DateTime? Landed { get; set; }
        public DateTime? TaxiOut { get; set; }
        public DateTime? TaxiIn { get; set; }
        public double DistanceNm { get; set; }
        public double FuelStartKg { get; set; }
        public double FuelKg { get; set; }
        public double? LandingFpm { get; set; }
        public int Landings { get; set; }
        public int Bounces { get; set; }
        public int GoArounds { get; set; }
        public int Teleports { get; set; }
        public bool Slew { get; set; }
        public double MaxRate { get; set; }
        /// <summary>
        /// Hits, Log and Fields start as empty collections, so they are never null unless a caller
        /// assigns null.
        /// </summary>
        public List<SnapHit> Hits { get; set; } = new List<SnapHit>();
        public double RefuelKg { get; set; }
        public double PlannedFl { get; set; }
        public double DestLat { get; set; }
        public double DestLon { get; set; }
        public double Crz { get; set; }
        public double TaxiFuelStart { get; set; }
        public bool Above10k { get; set; }
        public bool AfterGa { get; set; }
        public double TouchIas { get; set; }
        public double TouchFlaps { get; set; }
        public List<SnapLog> Log { get; set; } = new List<SnapLog>();
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();
        public string ShadowFile { get; set; }
        public string PirepId { get; set; }
        public string Dep { get; set; }
        public string Arr { get; set; }
        public int RateViolations { get; set; }
        public double CompressedSec { get; set; }
        public double GainedSec { get; set; }
    }
}

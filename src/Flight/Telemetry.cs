using System.Runtime.InteropServices;

namespace VelleBex.Flight
{
    /// <summary>
    /// One telemetry sample as SimConnect fills it. The fields stand in exactly the order and
    /// types of the definition in SimClient.OnOpen; a new variable needs the same position in both.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct Telemetry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string AtcId;
        public double Lat;
        public double Lon;
        public double AltFt;
        public double AglFt;
        public double IasKt;
        public double GsKt;
        public double HdgTrue;
        public double VsFpm;
        public double FuelLbs;
        public double FlapsPct;
        public double GearHandle;
        public double ParkBrake;
        public double OnGround;
        public double SimRate;
        public double Slew;
        public double TouchdownFps;
        public double Eng1;
        public double WindDir;
        /// <summary>"LIGHT ON STATES": what is lit.</summary>
        public double LightStates;
        public double WindKt;
        public double PitchDeg;
        public double BankDeg;
        public double GForce;
        public double Stall;
        public double Overspeed;
        /// <summary>"LIGHT STATES": the switch positions.</summary>
        public double LightSwitches;
        public double Eng2;
        public double Eng3;
        public double Eng4;
        public double TotalWeightLbs;
        public double SimAbsSec;
        public double FlapsIndex;
        public double UnlimitedFuel;
        public double Autopilot;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string AtcModel;

        /// <summary>Light bitmask: the switches when any is set, else the lit states.</summary>
        public int Lights => (int)LightSwitches != 0 ? (int)LightSwitches : (int)LightStates;

        public bool AnyEngine => Eng1 > 0.5 || Eng2 > 0.5 || Eng3 > 0.5 || Eng4 > 0.5;
    }
}

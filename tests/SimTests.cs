/*
 * Feeds hand-built facility records into the airport and procedure readers and checks what their
 * Result calls build, with no live simulator behind them. Each test calls Define and Request on a
 * client that was never connected. It then pushes records through Item in a chosen order,
 * including out of order, and compares the built result. A second Result call then shows that the
 * reader starts again from nothing.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;
using VelleBex.Sim;
using Xunit;

namespace VelleBex.Tests
{
    public class SimTests
    {
        /// <summary>A client object without a connection, for the readers' definition and request calls.</summary>
        static readonly SimConnect Sc = (SimConnect)RuntimeHelpers.GetUninitializedObject(typeof(SimConnect));

        /// <summary>
        /// Wraps one data struct as a facility message; id and parent set the unique request ids
        /// that tie child records such as transitions and legs to the record they belong to.
        /// </summary>
        static SIMCONNECT_RECV_FACILITY_DATA Rec(object data, SIMCONNECT_FACILITY_DATA_TYPE type, uint id = 0, uint parent = 0) =>
            new SIMCONNECT_RECV_FACILITY_DATA { Data = new[] { data }, Type = (uint)type, UniqueRequestId = id, ParentUniqueRequestId = parent, UserRequestId = 200 };

        [Fact]
        public void AirportReaderBuildsRunwayEndsAndStands()
        {
            var r = new AirportReader();
            r.Define(Sc);
            r.Request(Sc, "LZIB");
            r.Request(Sc, "LKPR");
            r.Item(Rec(new ApHead { Lat = 48, Lon = 17 }, SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT));
            // A 3000 m runway heading 90 with number 4, designator 1 and number 22, designator 2
            // is expected to give ends "04L" and "22R", the second heading 270, the reverse of 90.
            r.Item(Rec(new ApRunway { Lat = 48, Lon = 17.02, Hdg = 90, Len = 3000, N1 = 4, D1 = 1, N2 = 22, D2 = 2 }, SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY));
            // X = 100 and Z = -50 are offsets from the airport head; name 12 with number 5 is
            // expected as "A5", while name 1 with number 7 is expected as plain "7".
            r.Item(Rec(new ApPark { Name = 12, Number = 5, X = 100, Z = -50 }, SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING));
            r.Item(Rec(new ApPark { Name = 1, Number = 7 }, SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING));
            var a = r.Result();

            Assert.Equal("LZIB", a.Icao);
            Assert.Equal(new[] { "04L", "22R" }, a.Ends.Select(e => e.Name));
            Assert.Equal(270, a.Ends[1].Hdg);
            // Each threshold lies half the length before the centre in its own direction.
            a.Ends[0].Place(48, 17.02, out var along, out var cl);
            // The runway centre lies half of 3000 m, so 1500 m, along from either threshold, with
            // no cross-track offset.
            Assert.Equal(1500, along, 1);
            Assert.Equal(0, cl, 1);
            a.Ends[1].Place(48, 17.02, out along, out _);
            Assert.Equal(1500, along, 1);
            Assert.Equal(new[] { "A5", "7" }, a.Stands.Select(s => s.Name));
            // Z = -50 moves the stand 50 m south, which is 50 / 111120 degrees of latitude at 60 ×
            // 1852 m per degree; X = 100 puts it east of 17.
            Assert.Equal(48 - 50 / 111120.0, a.Stands[0].Lat, 9);
            Assert.True(a.Stands[0].Lon > 17);

            // Result clears what it collected; the second airport came without runways.
            r.Item(Rec(new ApHead { Lat = 48, Lon = 17 }, SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT));
            Assert.Null(r.Result());
        }

        [Fact]
        public void ProcedureReaderFoldsTransitionsIntoProcedures()
        {
            var p = new ProcedureReader();
            p.Define(Sc);
            p.Request(Sc, "LZIB");
            // A leg naming parent 2 arrives before record 2 exists; the expected JSON has no
            // "EARLY" fix.
            p.Item(Rec(new ProcLeg { Fix = "EARLY", Lat = 1, Lon = 1 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LEG, 9, 2));
            p.Item(Rec(new ProcName { Name = "NIT1A" }, SIMCONNECT_FACILITY_DATA_TYPE.DEPARTURE, 1));
            // Runway transition 2 hangs under departure 1 and becomes the "22" group; the trailing
            // space in "IB22 " is expected to be trimmed.
            p.Item(Rec(new ProcRunway { Num = 22, Des = 0 }, SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY_TRANSITION, 2, 1));
            p.Item(Rec(new ProcLeg { Fix = "IB22 ", Lat = 48.1, Lon = 17.2 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LEG, 3, 2));
            // A leg at 0,0 is absent from the expected output, while leg 5, parented directly on
            // the departure, lands in the unnamed group.
            p.Item(Rec(new ProcLeg { Fix = "ZERO", Lat = 0, Lon = 0 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LEG, 4, 2));
            p.Item(Rec(new ProcLeg { Fix = "NITRA", Lat = 48.3, Lon = 18.1 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LEG, 5, 1));
            p.Item(Rec(new ProcName { Name = "VOZ" }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_TRANSITION, 6, 7));
            // Approach type 4 with suffix X on runway 22, designator 2 is expected as "ILS X 22R";
            // its transition "VOZ" has no legs and shows no group.
            p.Item(Rec(new ProcApproach { Type = 4, Suffix = 'X', Num = 22, Des = 2 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH, 7));
            // An unknown type with no runway is expected as a bare "APP" with an empty runway
            // list.
            p.Item(Rec(new ProcApproach { Type = 99, Suffix = 0, Num = 0, Des = 0 }, SIMCONNECT_FACILITY_DATA_TYPE.APPROACH, 8));
            var json = JsonSerializer.Serialize(p.Result());

            Assert.Equal(
                "[{\"k\":\"SID\",\"n\":\"NIT1A\",\"r\":[\"22\"],\"f\":[{\"n\":\"\",\"f\":[[48.3,18.1,\"NITRA\"]]},{\"n\":\"22\",\"f\":[[48.1,17.2,\"IB22\"]]}]}," +
                "{\"k\":\"APP\",\"n\":\"ILS X 22R\",\"r\":[\"22R\"],\"f\":[]}," +
                "{\"k\":\"APP\",\"n\":\"APP\",\"r\":[],\"f\":[]}]", json);
            // Result emptied what it collected, so the next call gives an empty list.
            Assert.Equal("[]", JsonSerializer.Serialize(p.Result()));
        }
    }
}

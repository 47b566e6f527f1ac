// Stand-in for the simulator SDK's managed SimConnect client (Microsoft.FlightSimulator.SimConnect).
// The simulator and its client library are not available here, so this plain stand-in holds only
// the members that SimClient, ProcedureReader and AirportReader call. Opening a connection throws
// COMException, as the real client does when no simulator is running, so SimClient keeps waiting
// and retrying. The receive records are plain classes so tests can build them.
using System;
using System.Runtime.InteropServices;
using System.Threading;

#pragma warning disable CS0067 // events of a connection that never opens

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256, STRING260, STRINGV }

    public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }

    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT, CHANGED, TAGGED }

    public enum SIMCONNECT_FACILITY_DATA_TYPE
    {
        AIRPORT, RUNWAY, START, FREQUENCY, HELIPAD, APPROACH, APPROACH_TRANSITION, APPROACH_LEG, FINAL_APPROACH_LEG,
        MISSED_APPROACH_LEG, DEPARTURE, ARRIVAL, RUNWAY_TRANSITION, ENROUTE_TRANSITION, TAXI_POINT, TAXI_PARKING,
        TAXI_PATH, TAXI_NAME, JETWAY
    }

    public class SIMCONNECT_RECV { public uint dwID; }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
        public uint dwApplicationVersionMajor;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwSendID;
        public uint dwIndex;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
    {
        public uint UserRequestId;
        public uint UniqueRequestId;
        public uint ParentUniqueRequestId;
        public uint Type;
        public object[] Data;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV { public uint RequestId; }

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvFacilityDataEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data);
    public delegate void RecvFacilityDataEndEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvFacilityDataEventHandler OnRecvFacilityData;
        public event RecvFacilityDataEndEventHandler OnRecvFacilityDataEnd;

        /// <summary>No simulator can be reached from here.</summary>
        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle hEventHandle, uint configIndex)
        {
            // Always throws, unlike the real client, which opens a connection when a simulator is
            // running. So no instance is ever made here, and none of the members below can be
            // called.
            throw new COMException("No simulator is running", unchecked((int)0x80004005));
        }

        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) { }
        public void RegisterDataDefineStruct<T>(Enum defineId) { }
        public void ClearDataDefinition(Enum defineId) { }
        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) { }
        public void SubscribeToSystemEvent(Enum eventId, string systemEventName) { }
        public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) { }
        public void AddToFacilityDefinition(Enum defineId, string fieldName) { }
        public void RequestFacilityData(Enum defineId, Enum requestId, string icao, string region) { }
        /// <summary>
        /// Does nothing, whereas the real client dispatches the queued messages to the On… events.
        /// </summary>
        public void ReceiveMessage() { }
        public void Dispose() { }
    }
}

// Stand-in for the flight simulator and its managed SimConnect API, which is not served here: only the
// members that MainWindow calls, under the real API's names, so that the SDK's DLL can take its place
// (set MSFS_SDK when building). It plays the simulator from simconnect.txt beside the program, one
// "SIMVAR NAME=value" a line: with no file no simulator runs, and once the file is gone the simulator quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64 = 4 }
    public enum SIMCONNECT_PERIOD { SIM_FRAME = 3 }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public object[] dwData = Array.Empty<object>();
    }

    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;

        private static readonly string rutaSimulador = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simconnect.txt");
        private readonly Dictionary<Enum, List<string>> definiciones = new();
        private readonly Dictionary<Enum, Type> estructuras = new();
        private readonly List<Enum> peticiones = new();

        public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
        public event RecvQuitEventHandler? OnRecvQuit;

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
        {
            if (!File.Exists(rutaSimulador)) throw new COMException("No simulator is running.", unchecked((int)0x80004005));
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            if (!definiciones.TryGetValue(DefineID, out var campos)) definiciones[DefineID] = campos = new List<string>();
            campos.Add(DatumName);
        }

        public void RegisterDataDefineStruct<T>(Enum dwID) => estructuras[dwID] = typeof(T);

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
            => peticiones.Add(DefineID);

        public void ReceiveMessage()
        {
            if (!File.Exists(rutaSimulador)) { OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()); return; }
            var valores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var linea in File.ReadAllLines(rutaSimulador))
            {
                int igual = linea.IndexOf('=');
                if (igual > 0 && double.TryParse(linea[(igual + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double valor)) valores[linea[..igual].Trim()] = valor;
            }
            foreach (var definicion in peticiones)
            {
                // The struct's fields take the definition's values in the order they were added.
                object datos = Activator.CreateInstance(estructuras[definicion])!;
                var campos = estructuras[definicion].GetFields();
                for (int i = 0; i < campos.Length && i < definiciones[definicion].Count; i++) campos[i].SetValue(datos, valores.GetValueOrDefault(definiciones[definicion][i]));
                OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwData = new[] { datos } });
            }
        }

        public void Dispose() { }
    }
}

using System.Runtime.InteropServices;

namespace BriveTia
{
    // Modelo de cada contacto del radar MIDS
    public class ContactoMids
    {
        public string callsign { get; set; } = "";
        public string faction { get; set; } = "";
        public double lat { get; set; }
        public double lng { get; set; }
        public double alt { get; set; }
        public double spd { get; set; }
        public double hdg { get; set; }
        public string lock_status { get; set; } = "";
        public string lock_target { get; set; } = "";
        public int disparo { get; set; }
        public string type { get; set; } = "";
    }

    // Modelo del punto bullseye del servidor
    public class BullseyeData
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    // Modelo de cada SAM del servidor
    public class SamData
    {
        public string faction { get; set; } = "";
        public double lat { get; set; }
        public double lng { get; set; }
        public double range { get; set; }
    }

    // Configuración guardada en configuracion.json junto al programa
    public class Configuracion
    {
        public string Callsign { get; set; } = "PILOTO";
        public double VolQra { get; set; } = 0.8;
        public string ServidorMids { get; set; } = "http://localhost:5000/";
    }

    // Datos de vuelo que SimConnect rellena en el orden de la definición
    [StructLayout(LayoutKind.Sequential)]
    public struct DatosVuelo
    {
        public double Latitude;
        public double Longitude;
        public double AltitudeInd;
        public double AltitudeGeo;
        public double AGL;
        public double Airspeed;
        public double Heading;
        public double Pitch;
        public double Bank;
    }
}

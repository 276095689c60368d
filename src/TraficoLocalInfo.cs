namespace BriveTia
{
    // Modelo para los datos de cada aeronave del tráfico local
    public class TraficoLocalInfo
    {
        /// <summary>
        /// Plain data holder; values are stored exactly as assigned, with no checks or conversion.
        /// </summary>
        public uint ObjectId { get; set; }
        public string? Callsign { get; set; }
        public string? Title { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Heading { get; set; }
        public double Airspeed { get; set; }
    }
}

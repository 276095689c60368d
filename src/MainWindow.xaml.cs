/*
 * Connects to the flight simulator through SimConnect, takes the user aircraft's flight data on
 * each sim frame, and on the first sample starts two polling loops against the MIDS server. One
 * loop POSTs own telemetry and combat events every 500 ms; the other GETs the radar picture every
 * second. The loops only write fields (contacts, bullseye, SAMs, kill, miss and death flags, the
 * QRA deadline), and a separate 500 ms UI timer copies them into the controls. AWACS mode keeps
 * the loops alive without the simulator, using a fixed altitude and speed and, when known, the
 * bullseye as position. RadioFilterProvider turns a sample stream into radio-like audio.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using NAudio.Wave;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;
using NAudio.Dsp;
using System.Windows.Controls;
using System.Linq;
using static BriveTia.ValoresSeguros;

namespace BriveTia
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved against the executable's folder, so the working directory does not matter.
        /// </summary>
        private static readonly string rutaConfig = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuracion.json");
        /// <summary>
        /// A missing file, or one that deserializes to null, falls back to default settings.
        /// </summary>
        private readonly Configuracion miConfig = File.Exists(rutaConfig) ? JsonSerializer.Deserialize<Configuracion>(File.ReadAllText(rutaConfig)) ?? new Configuracion() : new Configuracion();
        private readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// TrimEnd keeps a single slash when the configured server ends in '/'.
        /// </summary>
        private string API_URL_TELEMETRY => miConfig.ServidorMids.TrimEnd('/') + "/telemetry";
        private string API_URL_RADAR => miConfig.ServidorMids.TrimEnd('/') + "/radar";

        /// <summary>
        /// These enum values act only as SimConnect IDs for the data definition and the request.
        /// </summary>
        private enum Definiciones { DatosVuelo }
        private enum Peticiones { DatosVuelo }
        private SimConnect? simConnect;
        /// <summary>
        /// SimConnect events fire only inside ReceiveMessage, so this 100 ms pump decides when
        /// flight data arrives, and it runs on the UI thread.
        /// </summary>
        private readonly DispatcherTimer timerSimulador = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        private DatosVuelo misDatosVuelo;
        /// <summary>
        /// midsEnMarcha ensures at most one pair of loops; tengoTelemetria turns true on the first
        /// sample and false on disconnect.
        /// </summary>
        private bool tengoTelemetria, esModoAwacs, esModoTrial, midsEnMarcha;

        // Estado de combate que envía EnviarTelemetriaMids
        private DateTime visualShootTimer, lastFlareTime, lastChaffTime;
        /// <summary>
        /// impLock is a one-shot pulse: BtnLock raises it and the next telemetry build consumes it.
        /// </summary>
        private int impDisparo, impFlare, impChaff, impLock;
        private string estadoRadar = "SEARCH";
        private string? lockedTargetId;
        /// <summary>
        /// Empty string when nothing is selected in the combo.
        /// </summary>
        private string MiBando => (CmbBando.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        private string tArma => (CmbArma.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        private bool ecmActivo => BtnEcm.IsChecked == true;

        // Imagen del radar que guarda ActualizarRadarMids
        private List<ContactoMids> contactosRadar = new List<ContactoMids>();
        private BullseyeData? radarBullseye;
        private Dictionary<string, SamData> radarSams = new Dictionary<string, SamData>();
        /// <summary>
        /// serverKill and serverMiss are latched by the telemetry loop and cleared by
        /// ActualizarPantalla once shown; soyMuerto is overwritten by each response.
        /// </summary>
        private bool serverKill, serverMiss, soyMuerto;
        private DateTime lastQraTriggerTime, qraAlertEndTime, finResultado;

        public MainWindow()
        {
            InitializeComponent();
            TxtCallsign.Text = miConfig.Callsign;
            // Before connecting, simConnect is null and the tick does nothing.
            timerSimulador.Tick += (s, e) => simConnect?.ReceiveMessage();
            var timerPantalla = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timerPantalla.Tick += (s, e) => ActualizarPantalla();
            timerPantalla.Start();
            // Saving on close keeps the callsign for the next run.
            Closed += (s, e) => File.WriteAllText(rutaConfig, JsonSerializer.Serialize(miConfig));
        }

        /// <summary>
        /// The callsign is read live: it is sent as identity and used to drop our own entry from
        /// the radar list.
        /// </summary>
        private void TxtCallsign_TextChanged(object sender, TextChangedEventArgs e) => miConfig.Callsign = TxtCallsign.Text;

        private void BtnConectarSim_Click(object sender, RoutedEventArgs e)
        {
            // A second click while connected does nothing.
            if (simConnect != null) return;
            try
            {
                // Throws COMException when no simulator is running, handled below.
                simConnect = new SimConnect("BriveTia", IntPtr.Zero, 0, null, 0);
                // SimConnect fills the registered struct in the order variables are added, so this
                // list must stay aligned with DatosVuelo's field order.
                foreach (var (variable, unidad) in new[] { ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"), ("INDICATED ALTITUDE", "feet"),
                    ("PLANE ALTITUDE", "feet"), ("PLANE ALT ABOVE GROUND", "feet"), ("AIRSPEED INDICATED", "knots"),
                    ("PLANE HEADING DEGREES TRUE", "degrees"), ("PLANE PITCH DEGREES", "degrees"), ("PLANE BANK DEGREES", "degrees") })
                    simConnect.AddToDataDefinition(Definiciones.DatosVuelo, variable, unidad, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                simConnect.RegisterDataDefineStruct<DatosVuelo>(Definiciones.DatosVuelo);
                simConnect.OnRecvSimobjectData += (s, datos) =>
                {
                    misDatosVuelo = (DatosVuelo)datos.dwData[0];
                    // Only the first sample starts MIDS; later samples just refresh misDatosVuelo.
                    if (!tengoTelemetria) { tengoTelemetria = true; IniciarMids(); }
                };
                // Quitting the simulator clears tengoTelemetria, so the loops stop at their next
                // check unless AWACS is on.
                simConnect.OnRecvQuit += (s, datos) => DesconectarSimulador();
                simConnect.RequestDataOnSimObject(Peticiones.DatosVuelo, Definiciones.DatosVuelo, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                timerSimulador.Start();
                TxtStatus.Text = "SIMULADOR CONECTADO";
                TxtStatus.Foreground = Brushes.LimeGreen;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Reset so the button can try again.
                simConnect = null;
                TxtStatus.Text = "NO SE DETECTA EL SIMULADOR";
            }
        }

        private void DesconectarSimulador()
        {
            timerSimulador.Stop();
            simConnect?.Dispose();
            simConnect = null;
            // The loops test this flag each iteration, so they wind down on their own.
            tengoTelemetria = false;
            TxtStatus.Text = "SIMULADOR DESCONECTADO";
            TxtStatus.Foreground = Brushes.OrangeRed;
        }

        // Un solo par de bucles MIDS, que se arranca cuando hay telemetría o modo AWACS y no está ya en marcha.
        private async void IniciarMids()
        {
            // Guards against a second pair of loops when both the first sample and the AWACS
            // checkbox call in.
            if (midsEnMarcha) return;
            midsEnMarcha = true;
            // Resumes only after both loops have left their while conditions.
            await Task.WhenAll(EnviarTelemetriaMids(), ActualizarRadarMids());
            midsEnMarcha = false;
            // Covers a flag turned back on while the loops were finishing: AWACS unchecked then
            // rechecked within one delay returns early at the guard, and this restart picks it up.
            if (tengoTelemetria || esModoAwacs) IniciarMids();
        }

        private void ChkAwacs_Click(object sender, RoutedEventArgs e)
        {
            esModoAwacs = ChkAwacs.IsChecked == true;
            // Unchecking does not stop anything directly; the loops see the flag on their next
            // pass.
            if (esModoAwacs) IniciarMids();
        }

        private void BtnRadio_Click(object sender, RoutedEventArgs e) => new RadioWindow().Show();

        /// <summary>
        /// disparo is sent as 1 while the one-second window is open, about two telemetry posts at
        /// 500 ms.
        /// </summary>
        private void BtnFire_Click(object sender, RoutedEventArgs e) { impDisparo = 1; visualShootTimer = DateTime.Now.AddSeconds(1); }
        private void BtnFlare_Click(object sender, RoutedEventArgs e) { impFlare = 1; lastFlareTime = DateTime.Now; }
        private void BtnChaff_Click(object sender, RoutedEventArgs e) { impChaff = 1; lastChaffTime = DateTime.Now; }

        private void BtnLock_Click(object sender, RoutedEventArgs e)
        {
            // A second press unlocks; locking needs a contact selected in the list.
            if (estadoRadar == "LOCKED") { estadoRadar = "SEARCH"; lockedTargetId = null; BtnLock.Content = "LOCK"; }
            else if (LstContactos.SelectedItem is ContactoMids contacto)
            {
                // The target is kept by callsign, because the contact objects are replaced on
                // every radar refresh.
                estadoRadar = "LOCKED"; lockedTargetId = contacto.callsign; impLock = 1;
                BtnLock.Content = "UNLOCK " + contacto.callsign;
            }
        }

        private void ActualizarPantalla()
        {
            // The list gets new objects every second, so the selection is restored by matching
            // callsign.
            string? seleccion = (LstContactos.SelectedItem as ContactoMids)?.callsign;
            LstContactos.ItemsSource = contactosRadar;
            LstContactos.SelectedItem = contactosRadar.Find(c => c.callsign == seleccion);
            TxtBullseye.Text = radarBullseye == null ? "BULLSEYE: ---" : $"BULLSEYE: {radarBullseye.lat:F4} {radarBullseye.lng:F4}";
            TxtSams.Text = string.Join("\n", radarSams.Select(s => $"SAM {s.Key} ({s.Value.faction}): {s.Value.lat:F4} {s.Value.lng:F4} R {s.Value.range:F0}"));
            // KILL y MISS se muestran 3 s y su aviso del servidor se borra al mostrarlo.
            if (serverKill || serverMiss)
            {
                TxtResultado.Text = serverKill ? "KILL" : "MISS";
                // When both flags are set, KILL shows now and MISS on the next tick, 500 ms later,
                // restarting the 3 s window.
                if (serverKill) serverKill = false; else serverMiss = false;
                finResultado = DateTime.Now.AddSeconds(3);
            }
            else if (DateTime.Now > finResultado) TxtResultado.Text = "";
            TxtDerribado.Visibility = soyMuerto ? Visibility.Visible : Visibility.Collapsed;
            // Visible for 15 s after a QRA trigger set by the radar loop.
            TxtQra.Visibility = DateTime.Now < qraAlertEndTime ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task EnviarTelemetriaMids()
        {
            // Runs on the UI thread, since its awaits resume on the dispatcher context it started
            // on, so it shares fields with the click handlers without locking.
            while (tengoTelemetria || esModoAwacs)
            {
                try
                {
                    if (!esModoTrial)
                    {
                        bool shoot = DateTime.Now < visualShootTimer;
                        // Flare and chaff stay on for 1.5 s, about three posts.
                        bool flare = (DateTime.Now - lastFlareTime).TotalSeconds < 1.5;
                        bool chaff = (DateTime.Now - lastChaffTime).TotalSeconds < 1.5;
                        // Read and cleared before the POST, so a lock pulse is sent at most once
                        // even if that POST fails.
                        bool lockVal = impLock > 0; if (impLock > 0) impLock = 0; // Consumo

                        // In AWACS mode lat and lng come from the bullseye when there is one, with
                        // alt 35000, spd 250 and hdg 0; the other fields still come from
                        // misDatosVuelo.
                        var data = new
                        {
                            callsign = miConfig.Callsign, faction = MiBando,
                            lat = esModoAwacs && radarBullseye != null ? radarBullseye.lat : SafeNum(misDatosVuelo.Latitude),
                            lng = esModoAwacs && radarBullseye != null ? radarBullseye.lng : SafeNum(misDatosVuelo.Longitude),
                            alt = esModoAwacs ? 35000 : SafeNum(misDatosVuelo.AltitudeInd), alt_radio = SafeNum(misDatosVuelo.AltitudeGeo), alt_agl = SafeNum(misDatosVuelo.AGL),
                            spd = esModoAwacs ? 250 : SafeNum(misDatosVuelo.Airspeed), hdg = esModoAwacs ? 0.0 : SafeNum(misDatosVuelo.Heading), pitch = SafeNum(misDatosVuelo.Pitch), roll = SafeNum(misDatosVuelo.Bank),
                            disparo = shoot ? 1 : 0, arma = tArma, flare = flare ? 1 : 0, chaff = chaff ? 1 : 0,
                            ecm = ecmActivo ? 1 : 0, @lock = lockVal ? 1 : 0,
                            lock_target = (estadoRadar == "LOCKED" ? (lockedTargetId ?? "") : ""),
                            role = esModoAwacs ? "awacs" : "fighter"
                        };

                        // The anonymous object's property names become the JSON keys; @lock is
                        // written as lock.
                        var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                        var response = await httpClient.PostAsync(API_URL_TELEMETRY, content);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            // Only a successful POST clears these flags.
                            if (shoot) impDisparo = 0; 
                            if (flare) impFlare = 0; 
                            if (chaff) impChaff = 0; 
                            if (lockVal) impLock = 0;

                            string jsonRes = await response.Content.ReadAsStringAsync();
                            // An empty body leaves all result flags as they were.
                            if (!string.IsNullOrWhiteSpace(jsonRes))
                            {
                                var resData = JsonSerializer.Deserialize<JsonElement>(jsonRes);
                                // Kill and miss are only ever set here; the display clears them.
                                if (resData.TryGetProperty("got_kill", out var gK) && gK.GetBoolean()) serverKill = true;
                                if (resData.TryGetProperty("got_miss", out var gM) && gM.GetBoolean()) serverMiss = true;
                                // A missing is_dead reads as alive.
                                soyMuerto = resData.TryGetProperty("is_dead", out var iD) && iD.GetBoolean();
                            }
                        }
                    }
                }
                catch { }
                // Any network or JSON failure is swallowed and the loop retries after the same
                // delay.
                await Task.Delay(500);
            }
        }

        private async Task ActualizarRadarMids()
        {
            while (tengoTelemetria || esModoAwacs)
            {
                try
                {
                    if (!esModoTrial)
                    {
                        // The millisecond timestamp makes each URL distinct so no cached response
                        // is reused.
                        var response = await httpClient.GetAsync($"{API_URL_RADAR}?nocache={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonRes = await response.Content.ReadAsStringAsync();
                            var resData = JsonSerializer.Deserialize<JsonElement>(jsonRes);

                            if (resData.TryGetProperty("qra_active", out var qActive) && qActive.GetBoolean())
                            {
                                // A server that keeps reporting qra_active triggers the siren at
                                // most once every 30 s, each time showing the banner for 15 s.
                                if ((DateTime.Now - lastQraTriggerTime).TotalSeconds > 30)
                                {
                                    lastQraTriggerTime = DateTime.Now;
                                    qraAlertEndTime = DateTime.Now.AddSeconds(15);
                                    // Playback blocks a thread-pool thread until the sound ends;
                                    // message boxes go through Dispatcher.Invoke because they must
                                    // open on the UI thread.
                                    Task.Run(() => { try { string wavPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qra.wav"); if (!File.Exists(wavPath)) { this.Dispatcher.Invoke(() => MessageBox.Show("No se encuentra la sirena QRA.\nPor favor, pega el archivo 'qra.wav' en esta ruta exacta:\n\n" + wavPath, "Falta qra.wav", MessageBoxButton.OK, MessageBoxImage.Warning)); return; } using var audioFile = new AudioFileReader(wavPath); using var outputDevice = new WaveOutEvent(); outputDevice.Init(audioFile); outputDevice.Volume = (float)miConfig.VolQra; outputDevice.Play(); while (outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Playing) Thread.Sleep(500); } catch (Exception ex) { this.Dispatcher.Invoke(() => MessageBox.Show("Error reproduciendo audio: " + ex.Message, "Error de Audio")); } });
                                }
                            }

                            // Built apart and swapped in whole, so the display never sees a
                            // half-filled list.
                            var nuevosContactos = new List<ContactoMids>();
                            if (resData.TryGetProperty("flights", out var flights))
                            {
                                foreach (var flight in flights.EnumerateObject())
                                {
                                    // Our own flight and dead flights are left out of the
                                    // contacts.
                                    if (flight.Name == miConfig.Callsign) continue; 
                                    var val = flight.Value;
                                    if (GetIntSafe(val, "is_dead") == 1) continue; 

                                    nuevosContactos.Add(new ContactoMids { 
                                        callsign = flight.Name, 
                                        faction = GetStringSafe(val, "faction"), 
                                        lat = GetDoubleSafe(val, "lat"), 
                                        lng = GetDoubleSafe(val, "lng"), 
                                        alt = GetDoubleSafe(val, "alt"), 
                                        spd = GetDoubleSafe(val, "spd"), 
                                        hdg = GetDoubleSafe(val, "hdg"), 
                                        lock_status = GetStringSafe(val, "lock_status"), 
                                        lock_target = GetStringSafe(val, "lock_target"), 
                                        disparo = GetIntSafe(val, "disparo"), 
                                        type = GetStringSafe(val, "type") 
                                    });
                                }
                            }
                            this.contactosRadar = nuevosContactos;

                            if (resData.TryGetProperty("tactical", out var tactical))
                            {
                                // Null when bullseye is missing or JSON null, which also makes
                                // AWACS telemetry fall back to simulator position.
                                this.radarBullseye = tactical.TryGetProperty("bullseye", out var b) && b.ValueKind != JsonValueKind.Null ? new BullseyeData { lat = GetDoubleSafe(b, "lat"), lng = GetDoubleSafe(b, "lng") } : null;
                                var nuevosSams = new Dictionary<string, SamData>();
                                if (tactical.TryGetProperty("sams", out var sams) && sams.ValueKind == JsonValueKind.Object)
                                {
                                    foreach (var sam in sams.EnumerateObject()) nuevosSams[sam.Name] = new SamData { faction = GetStringSafe(sam.Value, "faction"), lat = GetDoubleSafe(sam.Value, "lat"), lng = GetDoubleSafe(sam.Value, "lng"), range = GetDoubleSafe(sam.Value, "range") };
                                }
                                // When tactical is absent, the previous bullseye and SAMs are kept
                                // rather than cleared.
                                this.radarSams = nuevosSams;
                            }
                        }
                    }
                }
                catch { }
                // Radar refresh runs at half the telemetry rate.
                await Task.Delay(1000); 
            }
        }
    }

    // Distorsión de radio: banda 300-2500 Hz, saturación suave, cuantización y estática.
    public class RadioFilterProvider : ISampleProvider
    {
        private readonly ISampleProvider origenDelAudio;
        private readonly BiQuadFilter filtroGraves;
        private readonly BiQuadFilter filtroAgudos1;
        private readonly BiQuadFilter filtroAgudos2;
        /// <summary>
        /// Output has the same format as the source.
        /// </summary>
        public WaveFormat WaveFormat => origenDelAudio.WaveFormat;

        /// <summary>
        /// Static, so changing it affects every live instance at once.
        /// </summary>
        public static float VolumenEstatica = 0.02f;
        private readonly Random generadorDeRuido = new Random();

        public RadioFilterProvider(ISampleProvider origen)
        {
            origenDelAudio = origen;
            // A 300 Hz high-pass and two cascaded low-passes at 2500 and 3000 Hz give a steep top
            // roll-off; the filters keep state between Read calls, so each stream needs its own
            // instance.
            filtroGraves = BiQuadFilter.HighPassFilter(WaveFormat.SampleRate, 300f, 1.5f);
            filtroAgudos1 = BiQuadFilter.LowPassFilter(WaveFormat.SampleRate, 2500f, 1.2f);
            filtroAgudos2 = BiQuadFilter.LowPassFilter(WaveFormat.SampleRate, 3000f, 1.2f);
        }

        /// <summary>
        /// Processes in place only the samples the source returned and reports that same count, so
        /// end of stream passes through.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int samplesRead = origenDelAudio.Read(buffer, offset, count);
            for (int i = 0; i < samplesRead; i++)
            {
                float limpio = buffer[offset + i];

                // 1. Encajonar el audio en la banda de frecuencia del radio.
                float procesado = filtroGraves.Transform(limpio);
                procesado = filtroAgudos1.Transform(procesado);
                procesado = filtroAgudos2.Transform(procesado);

                // 2. Saturación suave: aplasta los picos sin clipping duro.
                procesado = (float)Math.Tanh(procesado * 6f);

                // 3. Cuantización a pocos niveles.
                float niveles = 12f;
                // Steps of 1/12: 0.537 × 12 = 6.44 rounds to 6, giving 0.5.
                procesado = (float)Math.Round(procesado * niveles) / niveles;

                // 4. Ruido estático crudo (NO multiplicado por la señal).
                float ruido = (float)(generadorDeRuido.NextDouble() * 2.0 - 1.0) * VolumenEstatica;

                // The 0.6 gain keeps the peak near (1 + 0.02) × 0.6 = 0.612.
                buffer[offset + i] = (procesado + ruido) * 0.6f;
            }
            return samplesRead;
        }
    }
}

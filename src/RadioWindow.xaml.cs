/*
 * Runs a two-radio push-to-talk voice link over UDP. A joystick button for each radio starts
 * microphone capture, and each captured block is sent to peers with a channel byte in front.
 * Received packets go into one of two buffered, filtered and panned playback chains when that byte
 * equals the radio's selected channel. Creating a room binds the fixed port and shows the host's
 * address as a Base64 code. Joining decodes that code and sends a greeting, and from then on the
 * creator relays every packet to all other known endpoints. Background receive and joystick loops
 * stop when their flag clears or the field they captured is replaced.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SharpDX.DirectInput;

namespace BriveTia
{
    public partial class RadioWindow : Window
    {
        /// <summary>
        /// A non-null waveIn means a transmission is in progress, and AbrirTransmision refuses to
        /// open a second capture while it is set.
        /// </summary>
        private WaveInEvent? waveIn;

        /// <summary>
        /// Playback chain for radio 1: bytes added to bufferR1 flow through RadioFilterProvider and
        /// panR1 into waveOutR1. All three stay null until PrepararAltavocesDuales builds them.
        /// </summary>
        private WaveOutEvent? waveOutR1;
        private BufferedWaveProvider? bufferR1;
        private PanningSampleProvider? panR1;

        private WaveOutEvent? waveOutR2;
        private BufferedWaveProvider? bufferR2;
        private PanningSampleProvider? panR2;

        /// <summary>
        /// Endpoints the server has learned from incoming packets, used as the fan-out list for
        /// relays and local transmissions; the code locks on the list itself.
        /// </summary>
        private List<IPEndPoint> _clientesConectados = new List<IPEndPoint>();

        private DirectInput _directInput = new DirectInput();
        private Joystick? _joystick;
        /// <summary>
        /// Joystick button index bound to each radio's push-to-talk; -1 means unassigned, and that
        /// radio's PTT then always reads as released.
        /// </summary>
        private int _pttRadio1 = -1, _pttRadio2 = -1;
        private bool _escuchandoJoystick = false;
        private bool _modoAsignacion = false;
        private int _radioAsignando = 0;

        private UdpClient? _udpClient;
        private bool _conectadoEnRed = false;
        private bool _esServidor = false;
        private IPEndPoint? _servidorEndPoint;
        private const int PUERTO_RADIO = 7777;
        /// <summary>
        /// Radio (1 or 2) of the current or last transmission, 0 before any; it selects the channel
        /// byte and squelch side in CerrarTransmision and decides which button release closes the
        /// transmission.
        /// </summary>
        private int _radioActivaTx = 0;

        public RadioWindow()
        {
            InitializeComponent();
            CargarDispositivos();
            // Clearing the flags lets the assignment, joystick and receive loops exit on their
            // next check.
            this.Closed += (s, e) => {
                _escuchandoJoystick = false;
                _conectadoEnRed = false;
                _modoAsignacion = false;
                waveIn?.StopRecording();
                _udpClient?.Close();
                waveOutR1?.Dispose();
                waveOutR2?.Dispose();
            };
        }

        private void CargarDispositivos()
        {
            // Combo positions follow NAudio device numbers, so SelectedIndex is later passed
            // straight to DeviceNumber.
            for (int n = 0; n < WaveIn.DeviceCount; n++) CmbMic.Items.Add(WaveIn.GetCapabilities(n).ProductName);
            if (CmbMic.Items.Count > 0) CmbMic.SelectedIndex = 0;

            for (int n = 0; n < WaveOut.DeviceCount; n++) CmbSpeaker.Items.Add(WaveOut.GetCapabilities(n).ProductName);
            if (CmbSpeaker.Items.Count > 0) CmbSpeaker.SelectedIndex = 0;

            // Later code enumerates again with the same filter and indexes the result by the combo
            // position, so both enumerations must list devices in the same order.
            foreach (var device in _directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
            {
                CmbJoystick.Items.Add(device.InstanceName);
            }
            if (CmbJoystick.Items.Count > 0) CmbJoystick.SelectedIndex = 0;
        }

        private void BtnAsignarR1_Click(object sender, RoutedEventArgs e) => IniciarAsignacion(1, BtnAsignarR1, TxtPttR1);
        private void BtnAsignarR2_Click(object sender, RoutedEventArgs e) => IniciarAsignacion(2, BtnAsignarR2, TxtPttR2);

        /// <summary>
        /// Waits for a newly pressed button and binds it to the given radio. Polling runs on a
        /// thread-pool task; after the await, the code continues on the UI thread to update the
        /// button and label.
        /// </summary>
        private async void IniciarAsignacion(int radioId, System.Windows.Controls.Button btn, System.Windows.Controls.TextBlock txt)
        {
            if (CmbJoystick.SelectedIndex == -1) return;

            btn.Content = "PULSA AHORA";
            btn.Background = Brushes.Orange;
            _modoAsignacion = true;
            _radioAsignando = radioId;

            var deviceInstances = _directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
            // A separate temporary handle is opened, so assignment works whether or not the PTT
            // listener holds _joystick.
            Joystick joyTemp = new Joystick(_directInput, deviceInstances[CmbJoystick.SelectedIndex].InstanceGuid);
            joyTemp.Acquire();

            int botonDetectado = -1;

            await Task.Run(() => {
                bool[] estadoInicial = new bool[128];
                // Fifty polls 10 ms apart (about half a second) record every button already held,
                // so a held button is not taken as the new choice.
                for (int i = 0; i < 50; i++) // Limpiar estado inicial
                {
                    joyTemp.Poll();
                    var st = joyTemp.GetCurrentState();
                    for (int j = 0; j < st.Buttons.Length; j++) if (st.Buttons[j]) estadoInicial[j] = true;
                    System.Threading.Thread.Sleep(10);
                }

                while (_modoAsignacion)
                {
                    joyTemp.Poll();
                    var estado = joyTemp.GetCurrentState();
                    for (int i = 0; i < estado.Buttons.Length; i++)
                    {
                        // The first button that is down now but was not down in the baseline wins,
                        // e.g. pressing 3 and 7 together binds 3.
                        if (estado.Buttons[i] && !estadoInicial[i])
                        {
                            botonDetectado = i;
                            _modoAsignacion = false;
                            break;
                        }
                    }
                    System.Threading.Thread.Sleep(10);
                }
            });

            joyTemp.Unacquire();
            joyTemp.Dispose();

            // Closing the window mid-wait leaves botonDetectado at -1, so the previous binding is
            // kept.
            if (botonDetectado != -1)
            {
                if (_radioAsignando == 1) _pttRadio1 = botonDetectado;
                if (_radioAsignando == 2) _pttRadio2 = botonDetectado;
                txt.Text = $"BTN: {botonDetectado}";
                txt.Foreground = Brushes.LimeGreen;
            }

            btn.Content = $"ASIGNAR PTT {radioId}";
            btn.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#34495e")!;
        }

        private void IniciarEscuchaJoystick()
        {
            if (CmbJoystick.SelectedIndex == -1) return;
            var deviceInstances = _directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
            _joystick = new Joystick(_directInput, deviceInstances[CmbJoystick.SelectedIndex].InstanceGuid);
            _joystick.Acquire();
            _escuchandoJoystick = true;
            // The local copy lets the loop exit when a later call replaces _joystick, and it then
            // disposes only its own handle.
            var joystick = _joystick;

            Task.Run(() => {
                bool oldPtt1 = false, oldPtt2 = false;
                while (_escuchandoJoystick && joystick == _joystick)
                {
                    joystick.Poll();
                    var state = joystick.GetCurrentState();

                    bool currentPtt1 = _pttRadio1 != -1 && state.Buttons[_pttRadio1];
                    bool currentPtt2 = _pttRadio2 != -1 && state.Buttons[_pttRadio2];

                    // A press opens radio 1 only while radio 2's button is up, and a release
                    // closes only if radio 1 is the active transmitter. Example: holding 2 and
                    // then pressing 1 is ignored, and releasing 1 later does nothing because
                    // _radioActivaTx is 2.
                    if (currentPtt1 && !oldPtt1 && !currentPtt2) Dispatcher.Invoke(() => AbrirTransmision(1));
                    else if (!currentPtt1 && oldPtt1 && _radioActivaTx == 1) Dispatcher.Invoke(CerrarTransmision);

                    if (currentPtt2 && !oldPtt2 && !currentPtt1) Dispatcher.Invoke(() => AbrirTransmision(2));
                    else if (!currentPtt2 && oldPtt2 && _radioActivaTx == 2) Dispatcher.Invoke(CerrarTransmision);

                    oldPtt1 = currentPtt1; oldPtt2 = currentPtt2;
                    System.Threading.Thread.Sleep(10);
                }
                joystick.Unacquire();
                joystick.Dispose();
            });
        }

        private async Task<string> GenerarCodigoSalaAsync()
        {
            try {
                using (HttpClient client = new HttpClient()) {
                    string pub = await client.GetStringAsync("https://api.ipify.org");
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(pub.Trim()));
                }
            } catch {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList) if (ip.AddressFamily == AddressFamily.InterNetwork) return Convert.ToBase64String(Encoding.UTF8.GetBytes(ip.ToString()));
                return "";
            }
        }

        private async void BtnCrearSala_Click(object sender, RoutedEventArgs e)
        {
            _esServidor = true;
            _conectadoEnRed = true;
            // Replacing _udpClient makes any earlier receive loop exit, because that loop compares
            // its captured client with the field.
            _udpClient?.Close();
            _udpClient = new UdpClient(PUERTO_RADIO);

            TxtStatus.Text = "CREANDO FRECUENCIA...";
            TxtCodigoSala.Text = await GenerarCodigoSalaAsync();

            PrepararAltavocesDuales();
            IniciarEscuchaRed(_udpClient);
            IniciarEscuchaJoystick();
            TxtStatus.Text = "SERVIDOR AWACS ACTIVO";
            TxtStatus.Foreground = Brushes.LimeGreen;
        }

        private void BtnUnirseSala_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Decodes the code back into text and parses it as an IP; a malformed code throws
                // and reaches the catch below.
                string ip = Encoding.UTF8.GetString(Convert.FromBase64String(TxtCodigoSala.Text.Trim()));
                _servidorEndPoint = new IPEndPoint(IPAddress.Parse(ip), PUERTO_RADIO);
                _esServidor = false;
                _conectadoEnRed = true;
                _udpClient?.Close();
                // Port 0 lets the OS choose a port. The greeting makes the server add this
                // endpoint, and the server forwards nothing here until it has done so.
                _udpClient = new UdpClient(0);
                byte[] hola = Encoding.UTF8.GetBytes("HOLA");
                _udpClient.Send(hola, hola.Length, _servidorEndPoint);

                PrepararAltavocesDuales();
                IniciarEscuchaRed(_udpClient);
                IniciarEscuchaJoystick();
                TxtStatus.Text = "CONECTADO A AWACS";
                TxtStatus.Foreground = Brushes.DeepSkyBlue;
            }
            catch { MessageBox.Show("Código cifrado inválido."); }
        }

        /// <summary>
        /// Packet layout: byte 0 is the channel index, and the rest is 16 kHz mono PCM or the
        /// squelch marker. The server records each sender and forwards the raw packet to every
        /// other endpoint, then plays it locally like a client.
        /// </summary>
        private void IniciarEscuchaRed(UdpClient udp) => Task.Run(() => {
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            while (_conectadoEnRed && udp == _udpClient) {
                try {
                    byte[] data = udp.Receive(ref remoteEP);

                    if (_esServidor) {
                        lock (_clientesConectados) if (!_clientesConectados.Contains(remoteEP)) _clientesConectados.Add(remoteEP);
                        foreach (var cliente in _clientesConectados) {
                            if (!cliente.Equals(remoteEP)) udp.Send(data, data.Length, cliente);
                        }
                    }

                    // A greeting carries no channel byte, so it is dropped only after the server
                    // has recorded its sender.
                    if (data.Length < 5 && Encoding.UTF8.GetString(data) == "HOLA") continue;

                    byte canalRecibido = data[0];
                    byte[] audio = new byte[data.Length - 1];
                    Buffer.BlockCopy(data, 1, audio, 0, audio.Length);

                    bool paraR1 = false, paraR2 = false;
                    // The combo boxes are read on the UI thread, and both radios can match the
                    // same channel.
                    Dispatcher.Invoke(() => {
                        if (CmbCanalR1.SelectedIndex == canalRecibido) paraR1 = true;
                        if (CmbCanalR2.SelectedIndex == canalRecibido) paraR2 = true;
                    });

                    // Payloads under 20 bytes are control messages: the 7-byte marker plays
                    // squelch and anything else is dropped. A 20 ms audio block at 16 kHz 16-bit
                    // is 640 bytes, far above this limit.
                    if (audio.Length < 20) {
                        if (Encoding.UTF8.GetString(audio) == "SQUELCH") Dispatcher.Invoke(() => ReproducirSquelchLocal(paraR1, paraR2));
                        continue;
                    }

                    if (paraR1) bufferR1?.AddSamples(audio, 0, audio.Length);
                    if (paraR2) bufferR2?.AddSamples(audio, 0, audio.Length);

                } catch { }
            }
        });
        
        private void PrepararAltavocesDuales()
        {
            // Both chains are built only once; later joins reuse them.
            if (waveOutR1 != null) return;
            int outId = CmbSpeaker.SelectedIndex;

            // The format matches the capture format in AbrirTransmision, so network bytes can be
            // added unchanged; a full buffer discards new data instead of throwing.
            bufferR1 = new BufferedWaveProvider(new WaveFormat(16000, 1)) { DiscardOnBufferOverflow = true };
            panR1 = new PanningSampleProvider(new RadioFilterProvider(bufferR1.ToSampleProvider())) { Pan = ObtenerPaneo(CmbPanR1.SelectedIndex) };
            waveOutR1 = new WaveOutEvent() { DeviceNumber = outId };
            waveOutR1.Init(panR1);
            waveOutR1.Volume = (float)(SldVolR1.Value / 100.0);
            waveOutR1.Play();

            bufferR2 = new BufferedWaveProvider(new WaveFormat(16000, 1)) { DiscardOnBufferOverflow = true };
            panR2 = new PanningSampleProvider(new RadioFilterProvider(bufferR2.ToSampleProvider())) { Pan = ObtenerPaneo(CmbPanR2.SelectedIndex) };
            waveOutR2 = new WaveOutEvent() { DeviceNumber = outId };
            waveOutR2.Init(panR2);
            waveOutR2.Volume = (float)(SldVolR2.Value / 100.0);
            waveOutR2.Play();
        }

        /// <summary>
        /// Combo index 1 pans fully left, 2 fully right, and any other value, including -1, keeps
        /// the sound centred.
        /// </summary>
        private float ObtenerPaneo(int index)
        {
            if (index == 1) return -1.0f;
            if (index == 2) return 1.0f;
            return 0.0f;
        }

        private void SldVolR1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (waveOutR1 != null) waveOutR1.Volume = (float)(e.NewValue / 100.0); }
        private void SldVolR2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (waveOutR2 != null) waveOutR2.Volume = (float)(e.NewValue / 100.0); }
        private void CmbPanR1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (panR1 != null) panR1.Pan = ObtenerPaneo(CmbPanR1.SelectedIndex); }
        private void CmbPanR2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (panR2 != null) panR2.Pan = ObtenerPaneo(CmbPanR2.SelectedIndex); }
        /// <summary>
        /// The field is static, so one slider sets the static level for every filter instance,
        /// including the squelch chain; a value of 100 gives 0.05.
        /// </summary>
        private void SldEstatica_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { RadioFilterProvider.VolumenEstatica = (float)(e.NewValue / 2000.0); }

        private void AbrirTransmision(int radioId)
        {
            if (waveIn != null || !_conectadoEnRed) return;
            _radioActivaTx = radioId;
            // The channel is fixed when transmission starts, so changing the combo
            // mid-transmission has no effect on it.
            byte canalDestino = (byte)(radioId == 1 ? CmbCanalR1.SelectedIndex : CmbCanalR2.SelectedIndex);

            waveIn = new WaveInEvent() { 
                DeviceNumber = CmbMic.SelectedIndex, 
                WaveFormat = new WaveFormat(16000, 1), 
                BufferMilliseconds = 20
            };

            // Each 20 ms block is also added to the transmitting radio's own buffer. It is then
            // sent with the channel byte in front, e.g. 640 bytes become 641. A server sends it to
            // all clients, and a client sends it to the server, which relays it.
            waveIn.DataAvailable += (s, args) => {
                if (radioId == 1) bufferR1?.AddSamples(args.Buffer, 0, args.BytesRecorded);
                else bufferR2?.AddSamples(args.Buffer, 0, args.BytesRecorded);

                byte[] datosEnviar = new byte[args.BytesRecorded + 1];
                datosEnviar[0] = canalDestino; 
                Buffer.BlockCopy(args.Buffer, 0, datosEnviar, 1, args.BytesRecorded);

                if (_esServidor) {
                    lock (_clientesConectados) foreach (var cliente in _clientesConectados) _udpClient!.Send(datosEnviar, datosEnviar.Length, cliente);
                }
                else _udpClient!.Send(datosEnviar, datosEnviar.Length, _servidorEndPoint!);
            };
            waveIn.StartRecording();
        }

        private void CerrarTransmision()
        {
            if (waveIn != null) { waveIn.StopRecording(); waveIn.Dispose(); waveIn = null; }

            // Uses radio 2's channel whenever _radioActivaTx is not 1.
            byte canalDestino = (byte)(_radioActivaTx == 1 ? CmbCanalR1.SelectedIndex : CmbCanalR2.SelectedIndex);
            byte[] squelchSignal = Encoding.UTF8.GetBytes("SQUELCH");
            byte[] finalSignal = new byte[squelchSignal.Length + 1];
            finalSignal[0] = canalDestino;
            Buffer.BlockCopy(squelchSignal, 0, finalSignal, 1, squelchSignal.Length);

            if (_conectadoEnRed) {
                if (_esServidor) {
                    lock (_clientesConectados) foreach (var cliente in _clientesConectados) _udpClient!.Send(finalSignal, finalSignal.Length, cliente);
                } else {
                    _udpClient!.Send(finalSignal, finalSignal.Length, _servidorEndPoint!);
                }
            }

            // Local squelch plays on radio 1 if it was transmitting, otherwise on radio 2.
            ReproducirSquelchLocal(_radioActivaTx == 1, _radioActivaTx != 1);
        }

        /// <summary>
        /// Plays 150 ms of filtered white noise at gain 0.2, centred, on its own output that is
        /// then disposed. The flags only decide whether it plays; neither radio's pan or volume
        /// applies to it.
        /// </summary>
        private async void ReproducirSquelchLocal(bool enRadio1, bool enRadio2)
        {
            if (!enRadio1 && !enRadio2) return; 

            SignalGenerator squelchTono = new SignalGenerator(16000, 1) {
                Type = SignalGeneratorType.White,
                Gain = 0.2
            };
            
            PanningSampleProvider panSquelch = new PanningSampleProvider(new RadioFilterProvider(squelchTono)) { Pan = 0 }; 

            WaveOutEvent squelchOut = new WaveOutEvent() { DeviceNumber = CmbSpeaker.SelectedIndex };
            squelchOut.Init(panSquelch);
            squelchOut.Play();
            
            await Task.Delay(150);
            squelchOut.Stop();
            squelchOut.Dispose();
        }
    }
}

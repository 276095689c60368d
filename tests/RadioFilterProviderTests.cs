/*
 * Each test writes 16-bit samples into a buffer, reads them back through RadioFilterProvider and
 * checks the output: which band passes, how the levels are quantised, what static appears over
 * silence, and what Read returns once the buffer is empty. VolumenEstatica is static, so each
 * Filtrar call sets it before reading.
 */
using System;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace BriveTia.Tests
{
    // RadioFilterProvider alimentado como en RadioWindow: 16 kHz mono 16 bits por BufferedWaveProvider.ToSampleProvider().
    public class RadioFilterProviderTests
    {
        private static BufferedWaveProvider Buffer() => new BufferedWaveProvider(new WaveFormat(16000, 1)) { ReadFully = false };

        private static float[] Filtrar(float[] entrada, float estatica)
        {
            RadioFilterProvider.VolumenEstatica = estatica;
            var buffer = Buffer();
            var bytes = entrada.SelectMany(m => BitConverter.GetBytes((short)(m * short.MaxValue))).ToArray();
            buffer.AddSamples(bytes, 0, bytes.Length);
            var salida = new float[entrada.Length];
            // ReadFully is false, so Read returns only what was buffered, and getting the full
            // count back shows that no samples were dropped.
            Assert.Equal(entrada.Length, new RadioFilterProvider(buffer.ToSampleProvider()).Read(salida, 0, salida.Length));
            return salida;
        }

        private static float[] Tono(double hz, float amplitud)
            => Enumerable.Range(0, 8000).Select(i => (float)(amplitud * Math.Sin(2 * Math.PI * hz * i / 16000))).ToArray();

        // Se salta el transitorio de los filtros.
        private static double Rms(float[] muestras) => Math.Sqrt(muestras.Skip(2000).Average(m => m * m));

        [Fact]
        public void DejaPasarLaBandaDeRadioYCortaLoDemas()
        {
            // A 0.1 tone has an RMS of about 0.071, so an output above 0.2 means the passband is
            // amplified.
            Assert.True(Rms(Filtrar(Tono(1000, 0.1f), 0)) > 0.2);
            Assert.True(Rms(Filtrar(Tono(50, 0.1f), 0)) < 0.01);
            Assert.True(Rms(Filtrar(Tono(7000, 0.1f), 0)) < 0.01);
        }

        [Fact]
        public void SinEstaticaCadaMuestraCaeEnLaRejillaDe12PasosPorLaGanancia()
        {
            foreach (float muestra in Filtrar(Tono(800, 0.5f), 0))
            {
                // Dividing by the 0.6 gain and multiplying by 12 must give a whole number: for
                // example, 0.3 gives 6 steps.
                double pasos = muestra / 0.6 * 12;
                Assert.Equal(Math.Round(pasos), pasos, 3);
            }
        }

        [Fact]
        public void ElSilencioDaSoloEstatica()
        {
            var salida = Filtrar(new float[8000], 0.05f);
            Assert.All(salida, m => Assert.InRange(Math.Abs(m), 0, 0.6 * 0.05 + 1e-6));
            Assert.Contains(salida, m => m != 0);
        }

        [Fact]
        public void AlFinDelFlujoDevuelveCeroYNoTocaElBuffer()
        {
            var salida = Enumerable.Repeat(7f, 64).ToArray();
            Assert.Equal(0, new RadioFilterProvider(Buffer().ToSampleProvider()).Read(salida, 0, salida.Length));
            Assert.All(salida, m => Assert.Equal(7f, m));
        }
    }
}

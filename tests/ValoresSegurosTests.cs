/*
 * Checks that the ValoresSeguros readers give 0 or "" instead of throwing when a value is missing,
 * null, of the wrong kind, or read from a non-object. Also checks that SafeNum turns NaN and
 * infinity into 0 so the serializer accepts them.
 */
using System.Text.Json;
using Xunit;
using static BriveTia.ValoresSeguros;

namespace BriveTia.Tests
{
    public class ValoresSegurosTests
    {
        [Fact]
        public void LeeSinLanzarAunqueElValorFalteSeaNuloODeOtroTipo()
        {
            var vuelo = JsonDocument.Parse("""{"is_dead": true, "vivo": false, "disparo": 1, "faction": 5, "lat": "40", "lng": null, "alt": 1200.5, "type": "F-16"}""").RootElement;
            Assert.Equal(1, GetIntSafe(vuelo, "is_dead"));
            Assert.Equal(0, GetIntSafe(vuelo, "vivo"));
            Assert.Equal(1, GetIntSafe(vuelo, "disparo"));
            Assert.Equal(0, GetIntSafe(vuelo, "falta"));
            // faction holds the number 5, not a string, so it reads as "", and lat holds the
            // string "40", so it reads as 0.
            Assert.Equal("", GetStringSafe(vuelo, "faction"));
            Assert.Equal("F-16", GetStringSafe(vuelo, "type"));
            Assert.Equal(0, GetDoubleSafe(vuelo, "lat"));
            Assert.Equal(0, GetDoubleSafe(vuelo, "lng"));
            Assert.Equal(1200.5, GetDoubleSafe(vuelo, "alt"));
            Assert.Equal(0, GetDoubleSafe(JsonDocument.Parse("null").RootElement, "lat"));
        }

        [Fact]
        public void SafeNumDejaLaTelemetriaSerializable()
        {
            // By default JsonSerializer throws on NaN or infinity, so this serialization succeeds
            // only because SafeNum replaces them.
            var datos = new { lat = SafeNum(double.NaN), alt = SafeNum(double.PositiveInfinity), spd = SafeNum(250) };
            Assert.Equal("""{"lat":0,"alt":0,"spd":250}""", JsonSerializer.Serialize(datos));
        }
    }
}

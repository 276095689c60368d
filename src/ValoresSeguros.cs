using System.Text.Json;

namespace BriveTia
{
    // Lecturas que nunca lanzan: un valor ausente, nulo o de otro tipo da 0 o "".
    public static class ValoresSeguros
    {
        // Un NaN o infinito del simulador no se puede serializar en JSON.
        public static double SafeNum(double valor) => double.IsFinite(valor) ? valor : 0;

        private static bool Leer(JsonElement elemento, string nombre, out JsonElement valor)
        {
            valor = default;
            return elemento.ValueKind == JsonValueKind.Object && elemento.TryGetProperty(nombre, out valor);
        }

        public static int GetIntSafe(JsonElement elemento, string nombre)
        {
            if (!Leer(elemento, nombre, out var valor)) return 0;
            if (valor.ValueKind == JsonValueKind.True) return 1;
            return valor.ValueKind == JsonValueKind.Number && valor.TryGetDouble(out double numero) ? (int)numero : 0;
        }

        public static string GetStringSafe(JsonElement elemento, string nombre)
            => Leer(elemento, nombre, out var valor) && valor.ValueKind == JsonValueKind.String ? valor.GetString()! : "";

        public static double GetDoubleSafe(JsonElement elemento, string nombre)
            => Leer(elemento, nombre, out var valor) && valor.ValueKind == JsonValueKind.Number ? valor.GetDouble() : 0;
    }
}

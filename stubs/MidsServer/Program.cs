// Stand-in for the MIDS combat server (a game's server, not here), to run BriveTia against. It has no game
// rules: estado.json beside it, written by the tester and read again on each request, decides them:
// { "qra_active": true, "tactical": { "bullseye": {...}, "sams": {...} }, "callsigns": { "VIPER1": { "got_kill": true, "is_dead": false } } }
// POST <base>telemetry keeps the posted JSON as that callsign's flight and answers what the file sets for it, else {}.
// GET <base>radar answers every flight's last telemetry, with qra_active and tactical from the file.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string baseUrl = args.Length > 0 ? args[0] : "http://localhost:5000/";
string rutaEstado = Path.Combine(AppContext.BaseDirectory, "estado.json");
var vuelos = new JsonObject();

var listener = new HttpListener();
listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
listener.Start();
Console.WriteLine($"Servidor MIDS de prueba en {baseUrl}, estado en {rutaEstado}");

while (true)
{
    var contexto = listener.GetContext();
    var estado = File.Exists(rutaEstado) ? JsonNode.Parse(File.ReadAllText(rutaEstado))!.AsObject() : new JsonObject();
    var respuesta = new JsonObject();
    string ruta = contexto.Request.Url!.AbsolutePath.TrimEnd('/');

    if (contexto.Request.HttpMethod == "POST" && ruta.EndsWith("/telemetry"))
    {
        var vuelo = JsonNode.Parse(new StreamReader(contexto.Request.InputStream).ReadToEnd())!;
        string callsign = (string?)vuelo["callsign"] ?? "";
        vuelos[callsign] = vuelo;
        if (estado["callsigns"]?[callsign] is JsonObject sucesos) respuesta = sucesos.DeepClone().AsObject();
    }
    else if (contexto.Request.HttpMethod == "GET" && ruta.EndsWith("/radar"))
    {
        respuesta["flights"] = vuelos.DeepClone();
        foreach (var clave in new[] { "qra_active", "tactical" })
            if (estado[clave] is JsonNode valor) respuesta[clave] = valor.DeepClone();
    }
    else contexto.Response.StatusCode = 404;

    byte[] cuerpo = Encoding.UTF8.GetBytes(respuesta.ToJsonString());
    contexto.Response.ContentType = "application/json";
    contexto.Response.OutputStream.Write(cuerpo);
    contexto.Response.Close();
}

// STAND-IN, not the real servers. One small local server on 127.0.0.1 that stands in for what the
// program reaches on the internet and can't be had here: the download host of the updates (files
// of a folder, with HTTP Range), the R2 bucket (keeps what is PUT at an address and gives it back
// on GET), the cloud central's RPC (/rest/v1/rpc/<function>) and the backup gatekeeper (/subir,
// /soporte/subir). It keeps real state and answers from it. /staff/<action>/<equipo> does what the
// central's other users (the support staff) do: pedir, terminar, forzar, sala, llave.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nube;

public static class Servidor
{
    /// <summary>Each request as "METHOD /path [Range] -> status", in order.</summary>
    public static readonly ConcurrentQueue<string> Registro = new();
    static readonly ConcurrentDictionary<string, byte[]> Bucket = new();
    static readonly ConcurrentDictionary<string, Equipo> Equipos = new();
    /// <summary>The account of the signed R2 addresses handed out for support uploads.</summary>
    static readonly string Cuenta = Guid.NewGuid().ToString("N");

    /// <summary>What the central keeps of one equipo.</summary>
    public sealed class Equipo
    {
        public string? Llave, Sala, Resumen;
        public JsonNode? Estado;
        public bool Forzar, Pedido, Sesion;
        public readonly List<JsonNode?> Avisos = [];
    }

    public static Equipo De(string equipo) => Equipos.GetOrAdd(equipo, _ => new Equipo());

    static IResult Json(object? valor) => Results.Content(JsonSerializer.Serialize(valor), "application/json");

    public static async Task Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var puerto))
        {
            Console.Error.WriteLine("usage: Nube <port> [downloads folder]");
            return;
        }
        await Crear(puerto, args.Length > 1 ? args[1] : Directory.GetCurrentDirectory(), Console.WriteLine).RunAsync();
    }

    /// <summary>Builds the server on 127.0.0.1:puerto (0 = a free port), serving downloads from carpeta.</summary>
    public static WebApplication Crear(int puerto, string carpeta, Action<string>? eco = null)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
        var app = b.Build();
        app.Use(async (ctx, next) =>
        {
            await next();
            var linea = $"{ctx.Request.Method} {ctx.Request.Path} {ctx.Request.Headers.Range} -> {ctx.Response.StatusCode}";
            Registro.Enqueue(linea);
            eco?.Invoke(linea);
        });

        // Download host: the files of the folder, by name, with Range.
        app.MapGet("/descargas/{nombre}", (string nombre) =>
        {
            var ruta = Path.Combine(carpeta, Path.GetFileName(nombre));
            return File.Exists(ruta) ? Results.File(ruta, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });

        // Bucket: what is PUT at an address is given back on GET.
        app.MapPut("/r2/{**clave}", async (string clave, HttpRequest req) =>
        {
            using var m = new MemoryStream();
            await req.Body.CopyToAsync(m);
            Bucket[clave] = m.ToArray();
            return Results.Ok();
        });
        app.MapGet("/r2/{**clave}", (string clave) =>
            Bucket.TryGetValue(clave, out var datos) ? Results.Bytes(datos, "application/octet-stream") : Results.NotFound());

        // The central: its RPC functions, behind the public key.
        app.MapPost("/rest/v1/rpc/{funcion}", async (string funcion, HttpRequest req) =>
        {
            if (string.IsNullOrEmpty(req.Headers["apikey"]) || req.Headers.Authorization != "Bearer " + req.Headers["apikey"])
                return Results.Unauthorized();
            var p = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            var e = De((string?)(p["p_equipo"] ?? p["equipo"]) ?? "");
            var llave = (string?)p["p_llave"];
            lock (e)
                switch (funcion)
                {
                    case "respaldo_alta":
                        e.Llave ??= llave;
                        return Json(llave != null && e.Llave == llave);
                    case "respaldo_informar":
                        if (llave == null || e.Llave != llave) return Results.StatusCode(403);
                        e.Estado = p["p_estado"]?.DeepClone();
                        if ((bool?)e.Estado?["empezo_forzado"] == true) e.Forzar = false;
                        return Json(new { forzar = e.Forzar });
                    case "medico_control_caja":
                        return llave != null && e.Llave == llave ? Json(e.Sala) : Results.StatusCode(403);
                    case "medico_pedido":
                        return Json(new { pedido = e.Pedido, sesion = e.Sesion, resumen = e.Resumen });
                    case "medico_pedido_responder":
                        var habia = e.Pedido;
                        e.Pedido = false;
                        e.Sesion |= habia && (bool?)p["acepta"] == true;
                        return Json(habia);
                    case "medico_permiso":
                        e.Avisos.Add(p.DeepClone());
                        return Json(true);
                    case "medico_sesion_terminar":
                        e.Sesion = false;
                        return Json(true);
                }
            return Results.NotFound();
        });

        // The support staff's side of the central.
        app.MapPost("/staff/{accion}/{equipo}", async (string accion, string equipo, HttpRequest req) =>
        {
            var texto = await new StreamReader(req.Body).ReadToEndAsync();
            var e = De(equipo);
            lock (e)
                switch (accion)
                {
                    case "pedir": e.Pedido = true; e.Resumen = texto; break;
                    case "terminar": e.Pedido = e.Sesion = false; break;
                    case "forzar": e.Forzar = true; break;
                    case "sala": e.Sala = texto; break;
                    case "llave": e.Llave = null; break;
                    default: return Results.NotFound();
                }
            return Results.Ok();
        });

        // The gatekeeper: bucket addresses for the keys asked, for the registered key of the equipo.
        app.MapPost("/subir", async (HttpRequest req) =>
        {
            var p = await JsonNode.ParseAsync(req.Body);
            var equipo = (string?)p?["equipo"] ?? "";
            var llave = (string?)p?["llave"];
            if (llave == null || De(equipo).Llave != llave) return Results.StatusCode(403);
            var urls = new JsonObject();
            foreach (var clave in p!["claves"]!.AsArray())
                urls[(string)clave!] = $"{req.Scheme}://{req.Host}/r2/{equipo}/{clave}";
            return Json(new { urls });
        });
        // A support upload: only while the equipo has a support session open, with signed R2 addresses.
        app.MapPost("/soporte/subir", async (HttpRequest req) =>
        {
            var p = await JsonNode.ParseAsync(req.Body);
            if (!De((string?)p?["equipo"] ?? "").Sesion) return Results.StatusCode(403);
            var urls = new JsonObject();
            foreach (var clave in p!["claves"]!.AsArray())
                urls[(string)clave!] = $"https://{Cuenta}.r2.cloudflarestorage.com/r2/{clave}";
            return Json(new { urls });
        });
        return app;
    }
}

// STAND-IN, not the real servers. One small local server on 127.0.0.1 that stands in for what the
// program reaches on the internet and can't be had here: the download host of the updates (files
// of a folder, with HTTP Range) and the R2 bucket (keeps what is PUT at an address and gives it
// back on GET). It keeps real state and answers from it.
using System.Collections.Concurrent;

namespace Nube;

public static class Servidor
{
    /// <summary>Each request as "METHOD /path [Range] -> status", in order.</summary>
    public static readonly ConcurrentQueue<string> Registro = new();
    static readonly ConcurrentDictionary<string, byte[]> Bucket = new();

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
        return app;
    }
}

using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PuntoDeVenta.Tests;

/// <summary>The stand-in server on a free port, with its own downloads folder; one per test class.</summary>
public sealed class Servidor : IDisposable
{
    public readonly string Carpeta = Temporal();
    public readonly string Url;
    readonly WebApplication _app;

    public Servidor()
    {
        _app = Nube.Servidor.Crear(0, Carpeta);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public static string Temporal()
    {
        var d = Path.Combine(Path.GetTempPath(), "pdv-prueba-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

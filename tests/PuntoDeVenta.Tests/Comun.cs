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

    /// <summary>What the support staff do at the central: pedir, terminar, forzar, sala, llave.</summary>
    public async Task Staff(string accion, string equipo, string texto = "")
    {
        using var http = new HttpClient();
        (await http.PostAsync($"{Url}/staff/{accion}/{equipo}", new StringContent(texto))).EnsureSuccessStatusCode();
    }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>Sends what goes to the R2 hosts to the stand-in, path and all.</summary>
public sealed class HaciaServidor(string url) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken corte)
    {
        if (pedido.RequestUri!.Host.EndsWith(".r2.cloudflarestorage.com"))
            pedido.RequestUri = new Uri(new Uri(url), pedido.RequestUri.PathAndQuery);
        return base.SendAsync(pedido, corte);
    }
}

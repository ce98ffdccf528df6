using System.Security.Cryptography;
using Downloads;
using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

public class TransferenciasTests : IClassFixture<Servidor>, IDisposable
{
    readonly Servidor _srv;
    readonly string _carpeta = Servidor.Temporal();
    readonly HttpClient _http = new();
    readonly string _origen;
    /// <summary>
    /// One full part plus 12345 bytes gives exactly two parts, one per URL from Direcciones.
    /// </summary>
    readonly long _tamano = R2Archivo.Parte + 12345;

    public TransferenciasTests(Servidor srv)
    {
        _srv = srv;
        Environment.SetEnvironmentVariable("VF_RESPALDO_WORKER", srv.Url);
        Environment.SetEnvironmentVariable("POS_DOWNLOAD_TEST", "1");
        _origen = Path.Combine(_carpeta, "origen.bin");
        // Random content makes the byte comparison catch parts joined in the wrong order. The int
        // cast requires the size to stay below int.MaxValue.
        File.WriteAllBytes(_origen, RandomNumberGenerator.GetBytes((int)_tamano));
    }

    /// <summary>
    /// A fresh GUID keeps tests from overwriting each other's parts on the shared server.
    /// </summary>
    string[] Direcciones() { var g = Guid.NewGuid().ToString("N"); return [_srv.Url + "/r2/" + g + "/0", _srv.Url + "/r2/" + g + "/1"]; }

    [Fact]
    public async Task R2ArchivoSubePorPartesYRecepcionLoArma()
    {
        var urls = Direcciones();
        var parcial = Path.Combine(_carpeta, "armado.bin");
        using var recepcion = new R2Archivo.Recepcion(_tamano, urls.Length, R2Archivo.Parte, default);
        // The download starts first and waits for Avisar; it is awaited only after the upload
        // ends.
        var bajada = recepcion.Bajar(_http, parcial, null, (n, url, ct) => Task.FromResult(url), _ => { });
        await R2Archivo.Subir(_http, _origen, _tamano, urls, true, null, _ => { },
            (n, ct) => { recepcion.Avisar(n, urls[n]); return Task.CompletedTask; }, default);
        await bajada;
        Assert.Equal(File.ReadAllBytes(_origen), File.ReadAllBytes(parcial));
    }

    [Fact]
    public async Task R2ArchivoSinPartesDejaLoSubido()
    {
        var urls = Direcciones();
        // With false and a callback that does nothing, the parts stay at their URLs, and joining
        // them in order gives back the file.
        await R2Archivo.Subir(_http, _origen, _tamano, urls, false, null, _ => { }, (n, ct) => Task.CompletedTask, default);
        Assert.Equal(File.ReadAllBytes(_origen), (await _http.GetByteArrayAsync(urls[0])).Concat(await _http.GetByteArrayAsync(urls[1])));
    }

    [Fact]
    public async Task FileDownloaderEnviaYChunkCollectorLoArma()
    {
        var urls = Direcciones();
        var parcial = Path.Combine(_carpeta, "armado2.bin");
        using var colector = new FileDownloader.ChunkCollector(_tamano, urls.Length, FileDownloader.PartSize, default);
        var bajada = colector.DownloadChunksAsync(_http, parcial, new SemaphoreSlim(3), (n, url, ct) => Task.FromResult(url), _ => { });
        await FileDownloader.DownloadFileAsync(_http, _origen, _tamano, urls, true, new SemaphoreSlim(3), _ => { },
            (n, ct) => { colector.AddPart(n, urls[n]); return Task.CompletedTask; }, default);
        await bajada;
        Assert.Equal(File.ReadAllBytes(_origen), File.ReadAllBytes(parcial));
    }

    [Fact]
    public async Task ChunkCollectorRechazaUnaDireccionAjena()
    {
        using var colector = new FileDownloader.ChunkCollector(10, 1, FileDownloader.PartSize, default);
        // This URL does not point at the fixture server, so the download rejects it.
        colector.AddPart(0, "http://localhost/parte");
        await Assert.ThrowsAsync<InvalidDataException>(() => colector.DownloadChunksAsync(_http, Path.Combine(_carpeta, "x.bin"),
            new SemaphoreSlim(1), (n, url, ct) => Task.FromResult(url), _ => { }));
    }

    public void Dispose() => Directory.Delete(_carpeta, true);
}

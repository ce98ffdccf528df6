using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

public class ActualizadorTests : IClassFixture<Servidor>
{
    readonly Servidor _srv;
    readonly string _trabajo = Servidor.Temporal();
    /// <summary>
    /// Random bytes don't compress, and being static, every test packs the same content.
    /// </summary>
    static readonly byte[] Exe = RandomNumberGenerator.GetBytes(3000), Dll = RandomNumberGenerator.GetBytes(5000);

    public ActualizadorTests(Servidor srv)
    {
        _srv = srv;
        // The class is built per test, so each test gets its own work folder.
        Environment.SetEnvironmentVariable("VF_ACTUALIZACION_PRUEBA", "1");
        Environment.SetEnvironmentVariable("VF_ACTUALIZACION_TRABAJO", _trabajo);
    }

    /// <summary>The package: exe, dll, 2 MiB of filler and the manifest; returns the zip's and the manifest's SHA-256.</summary>
    (string Zip, string Manifiesto) Paquete()
    {
        var manifiesto = JsonSerializer.SerializeToUtf8Bytes(new
        {
            archivos = new[]
            {
                new { ruta = "PuntoDeVenta.exe", tamano = Exe.Length, sha256 = Convert.ToHexString(SHA256.HashData(Exe)) },
                new { ruta = "PuntoDeVenta.dll", tamano = Dll.Length, sha256 = Convert.ToHexString(SHA256.HashData(Dll)) },
            }
        });
        var ruta = Path.Combine(_srv.Carpeta, "paquete.zip");
        // The server folder is shared by the class, so each call writes a fresh zip.
        File.Delete(ruta);
        using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
            foreach (var (nombre, datos) in new[] { ("relleno.bin", RandomNumberGenerator.GetBytes(2 << 20)), ("PuntoDeVenta.exe", Exe), ("PuntoDeVenta.dll", Dll), ("manifiesto.json", manifiesto) })
                using (var s = zip.CreateEntry(nombre, CompressionLevel.NoCompression).Open()) s.Write(datos);
        return (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ruta))), Convert.ToHexString(SHA256.HashData(manifiesto)));
    }

    [Fact]
    public async Task PaqueteCompletoSeBajaRevisaYExtrae()
    {
        var (sha, _) = Paquete();
        var nuevo = await Actualizador.PrepararAsync(new AvisoVersion { Url = _srv.Url + "/descargas/paquete.zip", Sha256 = sha }, new Progress<(string, double)>(), default);
        Assert.Equal(Path.Combine(_trabajo, "nuevo"), nuevo);
        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(nuevo, "PuntoDeVenta.exe")));
        Assert.Equal(Dll, File.ReadAllBytes(Path.Combine(nuevo, "PuntoDeVenta.dll")));
    }

    [Fact]
    public async Task ShaEquivocadoNoExtraeNada()
    {
        Paquete();
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Actualizador.PrepararAsync(
            new AvisoVersion { Url = _srv.Url + "/descargas/paquete.zip", Sha256 = new string('0', 64) }, new Progress<(string, double)>(), default));
        Assert.Contains("no es el correcto", ex.Message);
        // A wrong hash is caught before extraction: the "nuevo" folder is never created.
        Assert.False(Directory.Exists(Path.Combine(_trabajo, "nuevo")));
    }

    [Fact]
    public async Task PorPartesLeeRangosYVuelveAlPaqueteCompleto()
    {
        var (sha, manifiesto) = Paquete();
        Nube.Servidor.Registro.Clear();
        // The "#m=" fragment carries the manifest's hash, which turns on the partial path.
        var nuevo = await Actualizador.PrepararAsync(new AvisoVersion { Url = _srv.Url + "/descargas/paquete.zip#m=" + manifiesto, Sha256 = sha }, new Progress<(string, double)>(), default);

        // RutaSegura builds Windows paths, so on Linux the partial path stops there and the whole package follows.
        Assert.False(Actualizador.UltimaBajadaPorPartes);
        Assert.Contains("ruta que no corresponde", Actualizador.UltimoFalloPorPartes);
        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(nuevo, "PuntoDeVenta.exe")));
        var rangos = Nube.Servidor.Registro.Where(l => l.Contains("bytes=")).Select(l => l.Split("bytes=")[1].Split(' ')[0].Split('-')).ToList();
        Assert.NotEmpty(rangos);
        // Ranges read must add up to under a quarter of the package (about 0.5 MiB of over 2 MiB),
        // showing the filler was skipped.
        Assert.True(rangos.Sum(r => long.Parse(r[1]) - long.Parse(r[0]) + 1) < new FileInfo(Path.Combine(_srv.Carpeta, "paquete.zip")).Length / 4);
        Assert.Contains(Nube.Servidor.Registro, l => l.StartsWith("GET /descargas/paquete.zip  -> 200"));
    }
}

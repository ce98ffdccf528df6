using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

public class MedicoTests : IClassFixture<Servidor>
{
    const string Equipo = "EQUIPO-MEDICO";
    /// <summary>
    /// Sixty-four characters pass the token check, and "corto" does not.
    /// </summary>
    static readonly string Token = new('a', 64);
    readonly Servidor _srv;
    readonly HttpClient _http;

    public MedicoTests(Servidor srv)
    {
        _srv = srv;
        _http = new HttpClient(new HaciaServidor(srv.Url));
        // Marks this team as having a session. "SIN-SESION" has none, hence the 403.
        Nube.Servidor.De(Equipo).Sesion = true;
    }

    static string Pedido(string que, string token) => JsonSerializer.Serialize(new { que, _soporte_orden = 7, _soporte_token = token });

    [Fact]
    public async Task TraerBaseSubeUnZipYDevuelveSuHuella()
    {
        var datos = RandomNumberGenerator.GetBytes(30000);
        var r = JsonDocument.Parse(await MedicoArchivos.TraerAsync(Pedido("base", Token), () => true, _http, _srv.Url, Equipo,
            destino => File.WriteAllBytes(destino, datos))).RootElement;

        var subido = await _http.GetByteArrayAsync(_srv.Url + "/r2/" + r.GetProperty("clave").GetString());
        // Size and hash reported back describe the uploaded zip, not the database inside it.
        Assert.Equal(r.GetProperty("bytes").GetInt64(), subido.Length);
        Assert.Equal(r.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(subido)));
        using var zip = new ZipArchive(new MemoryStream(subido));
        using var m = new MemoryStream();
        zip.GetEntry("VentaFacil.fdb")!.Open().CopyTo(m);
        Assert.Equal(datos, m.ToArray());
    }

    [Fact]
    public async Task TraerSeNiegaSinPermisoSinTokenOSinSesion()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => MedicoArchivos.TraerAsync(Pedido("base", Token), () => false, _http, _srv.Url, Equipo, _ => { }));
        await Assert.ThrowsAsync<InvalidDataException>(() => MedicoArchivos.TraerAsync(Pedido("base", "corto"), () => true, _http, _srv.Url, Equipo, _ => { }));
        var ex = await Assert.ThrowsAsync<IOException>(() => MedicoArchivos.TraerAsync(Pedido("base", Token), () => true, _http, _srv.Url, "SIN-SESION",
            d => File.WriteAllText(d, "x")));
        Assert.Contains("403", ex.Message);
    }

    [Fact]
    public async Task LlevarBajaYRevisaLaHuellaSinPisarNada()
    {
        // "C:\..." resolves here under the current folder, the program's; the last DestinoSeguro before the move
        // then sees a Linux path and stops: that step runs only on Windows.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var datos = RandomNumberGenerator.GetBytes(5000);
        var clave = "llevar/" + Guid.NewGuid().ToString("N");
        (await _http.PutAsync(_srv.Url + "/r2/" + clave, new ByteArrayContent(datos))).EnsureSuccessStatusCode();
        var url = "https://" + new string('b', 32) + ".r2.cloudflarestorage.com/r2/" + clave;
        var nombre = @"C:\" + Guid.NewGuid().ToString("N") + ".bin";
        string Orden(string sha) => JsonSerializer.Serialize(new { url, sha256 = sha, destino = nombre });

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => MedicoArchivos.LlevarAsync(Orden(new string('0', 64)), () => true, _http));
        Assert.Contains("huella", ex.Message);
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => MedicoArchivos.LlevarAsync(Orden(Convert.ToHexString(SHA256.HashData(datos))), () => true, _http));
        Assert.Contains("ruta local", ex.Message);
        // A refused download leaves no temporary file behind.
        Assert.Empty(Directory.GetFiles(AppContext.BaseDirectory, "*.tmp"));

        // An existing file at the destination must never be overwritten.
        File.WriteAllText(nombre, "ya estaba");
        await Assert.ThrowsAsync<IOException>(() => MedicoArchivos.LlevarAsync(Orden(Convert.ToHexString(SHA256.HashData(datos))), () => true, _http));
        Assert.Equal("ya estaba", File.ReadAllText(nombre));
        File.Delete(nombre);
    }

    [Fact]
    public async Task CopiarAcotadoCortaAntesDelTope()
    {
        using var destino = new MemoryStream();
        // 300,000 bytes against a cap of 200,000: the copy throws, and the destination holds at
        // most the cap.
        await Assert.ThrowsAsync<InvalidDataException>(() => MedicoArchivos.CopiarAcotado(new MemoryStream(new byte[300_000]), destino, 200_000, default));
        Assert.True(destino.Length <= 200_000);
    }
}

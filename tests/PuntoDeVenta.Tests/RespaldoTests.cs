using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

public class RespaldoTests : IClassFixture<Servidor>, IDisposable
{
    const string Equipo = "EQUIPO-RESPALDO";
    readonly Servidor _srv;
    readonly string _base;
    readonly byte[] _datos = RandomNumberGenerator.GetBytes(40000);

    public RespaldoTests(Servidor srv)
    {
        _srv = srv;
        // These settings are static. Each test sets them again, since the class is built per test.
        RespaldoCompu.NubeUrl = srv.Url;
        RespaldoCompu.NubeClave = "clave-publica";
        Environment.SetEnvironmentVariable("VF_RESPALDO_WORKER", srv.Url);
        Environment.SetEnvironmentVariable("VF_RESPALDO_DATOS", Servidor.Temporal());
        _base = Path.Combine(Servidor.Temporal(), "BASE.FDB");
        File.WriteAllBytes(_base, _datos);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), new JsonObject { ["RutaBaseDatos"] = _base }.ToJsonString());
        // Resets the hook that one test replaces, so no test inherits a blocking version.
        RespaldoCompu.ArmarBase = RespaldoCompu.BaseSinPrograma;
    }

    static async Task<ZipArchive> Bajar(string url) => new(new MemoryStream(await new HttpClient().GetByteArrayAsync(url)));

    [Fact]
    public async Task SinContratoNoSubeNada()
    {
        RespaldoCompu.PonerContratado(false);
        Assert.Equal("La copia diaria en la nube no está contratada", await RespaldoCompu.Subir(Equipo, "prueba"));
        // Without the contract, the day is not marked as done.
        Assert.False(RespaldoCompu.HoyYaEsta());
    }

    [Fact]
    public async Task ContratadoSubeBaseYConfigInformaYMarcaElDia()
    {
        RespaldoCompu.PonerContratado(true);
        Assert.StartsWith("Subida: base", await RespaldoCompu.Subir(Equipo, "a mano"));

        using (var zip = await Bajar(_srv.Url + "/r2/" + Equipo + "/pc/base.zip"))
        using (var m = new MemoryStream())
        {
            zip.GetEntry("BASE.FDB")!.Open().CopyTo(m);
            Assert.Equal(_datos, m.ToArray());
        }
        using (var zip = await Bajar(_srv.Url + "/r2/" + Equipo + "/pc/config.zip"))
            Assert.NotNull(zip.GetEntry("config.json"));
        // Uploading leaves the original database in place.
        Assert.True(File.Exists(_base));
        Assert.True(RespaldoCompu.HoyYaEsta());
        Assert.Equal(1, (int)RespaldoCompu.Resumen()["base"]!["n"]!);
        var estado = Nube.Servidor.De(Equipo).Estado!;
        Assert.True((bool)estado["termino"]!);
        Assert.EndsWith("a mano", (string)estado["texto"]!);
    }

    [Fact]
    public async Task UnaSegundaSubidaMientrasCorreNoHaceNada()
    {
        RespaldoCompu.PonerContratado(true);
        using var entro = new SemaphoreSlim(0);
        using var seguir = new ManualResetEventSlim();
        // Holds the first upload inside ArmarBase, so the second call arrives while it runs. The
        // wait gives up after 10 s.
        RespaldoCompu.ArmarBase = () => { entro.Release(); seguir.Wait(); return RespaldoCompu.BaseSinPrograma(); };
        var primera = Task.Run(() => RespaldoCompu.Subir(Equipo, "primera"));
        Assert.True(await entro.WaitAsync(10000));
        Assert.Equal("Ya se está subiendo una copia", await RespaldoCompu.Subir(Equipo, "segunda"));
        seguir.Set();
        Assert.StartsWith("Subida", await primera);
    }

    [Fact]
    public async Task DireccionesDeACienYUn403BorraLaLlaveGuardada()
    {
        // 250 keys take 3 POSTs, asked in batches of at most 100 (100 + 100 + 50).
        var claves = Enumerable.Range(0, 250).Select(i => "pc/archivo" + i).ToList();
        Nube.Servidor.Registro.Clear();
        var urls = await RespaldoCompu.DireccionesSubida(Equipo, claves);
        Assert.Equal(250, urls.Count);
        Assert.Equal(3, Nube.Servidor.Registro.Count(l => l.StartsWith("POST /subir")));

        // The staff reset the key: the gatekeeper says 403, and the next call registers the key again.
        await _srv.Staff("llave", Equipo);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => RespaldoCompu.DireccionesSubida(Equipo, ["pc/x"]));
        Assert.Contains("403", ex.Message);
        // After the 403, the next call registers the key again and succeeds.
        Assert.Single(await RespaldoCompu.DireccionesSubida(Equipo, ["pc/x"]));
    }

    [Fact]
    public void LosMandosGuardanLaPausaQueNoViene()
    {
        // Pausa is remembered when later commands omit it. "si" is not a boolean, so Forzar reads
        // false.
        RespaldoCompu.AnotarMandos(new JsonObject { ["respaldo"] = true, ["pausa"] = true });
        var (forzar, pausado, cuando) = RespaldoCompu.LeerMandos();
        Assert.True(forzar && pausado && cuando > DateTime.Now.AddMinutes(-1));
        RespaldoCompu.AnotarMandos(new JsonObject { ["respaldo"] = "si" });
        Assert.Equal((false, true), (RespaldoCompu.LeerMandos().Forzar, RespaldoCompu.LeerMandos().Pausado));
    }

    [Fact]
    public async Task SalaYCopiaForzadaVienenDeLaCentral()
    {
        await _srv.Staff("sala", Equipo, "");
        // An empty room from the central comes back as null.
        Assert.Null(await RespaldoCompu.PedirSala(Equipo));
        var sala = new string('s', 70);
        await _srv.Staff("sala", Equipo, sala);
        Assert.Equal(sala, await RespaldoCompu.PedirSala(Equipo));

        await _srv.Staff("forzar", Equipo);
        // True while a forced copy is pending. Once the report says it started forced, the answer
        // is false.
        Assert.True(await RespaldoCompu.Informar(Equipo, "mirando"));
        Assert.False(await RespaldoCompu.Informar(Equipo, "empieza", empezoForzado: true));
    }

    [Fact]
    public void ErrorDeR2()
    {
        const string xml = "<Error><Code>SignatureDoesNotMatch</Code><Message>firma mala</Message></Error>";
        // Code and Message are pulled from R2's error XML, and text without a Code gives " · sin
        // código". SignatureDoesNotMatch counts as a bad key; NoSuchKey does not.
        Assert.Equal(" · SignatureDoesNotMatch: firma mala", RespaldoCompu.CodigoR2(xml));
        Assert.True(RespaldoCompu.LlaveDeR2Mal(xml));
        Assert.Equal(" · sin código", RespaldoCompu.CodigoR2("sin código"));
        Assert.False(RespaldoCompu.LlaveDeR2Mal("<Code>NoSuchKey</Code>"));
    }

    public void Dispose()
    {
        // Turns the contract off again, so later tests start uncontracted.
        RespaldoCompu.PonerContratado(false);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "config.json"));
    }
}

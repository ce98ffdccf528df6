using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

/// <summary>
/// One Servidor is shared by every test here, while SoporteSesion is static, so the constructor and
/// Dispose reset its state for each test.
/// </summary>
public class SoporteTests : IClassFixture<Servidor>, IDisposable
{
    const string Equipo = "EQUIPO-SOPORTE";
    readonly Servidor _srv;
    readonly string _datos = Servidor.Temporal();

    public SoporteTests(Servidor srv)
    {
        _srv = srv;
        RespaldoCompu.NubeUrl = srv.Url;
        RespaldoCompu.NubeClave = "clave-publica";
        Environment.SetEnvironmentVariable("VF_RESPALDO_DATOS", _datos);
        // Server state is keyed by this fixed machine name.
        SoporteSesion.Equipo = () => Equipo;
        SoporteSesion.ArchivoUsuarioFijo = Path.Combine(_datos, "soporte-sesion.txt");
        // Removing the session file keeps an earlier test's permission from carrying over.
        File.Delete(SoporteSesion.Archivo);
    }

    [Fact]
    public async Task PedidoAceptadoYTerminadoPorLaCentral()
    {
        await _srv.Staff("pedir", Equipo, "revisar la impresora");
        Action<bool?>? responder = null;
        var quitada = false;
        SoporteSesion.MostrarPedido = r => responder = r;
        SoporteSesion.QuitarFranja = () => quitada = true;

        Assert.Equal("revisar la impresora", await SoporteSesion.Sondear());
        Assert.NotNull(responder);
        await SoporteSesion.Responder(true);
        Assert.True(SoporteSesion.Permiso && SoporteSesion.EsSesion);
        Assert.True(Nube.Servidor.De(Equipo).Sesion);
        // Polling again while the session is open keeps the permission.
        await SoporteSesion.Sondear();
        Assert.True(SoporteSesion.Permiso);

        await _srv.Staff("terminar", Equipo);
        // Once the center ends the session, the next poll withdraws permission, removes the banner
        // and writes to registro.log.
        await SoporteSesion.Sondear();
        Assert.False(SoporteSesion.Permiso);
        Assert.True(quitada);
        Assert.Contains("Se corta el control remoto", File.ReadAllText(Path.Combine(_datos, "registro.log")));
    }

    [Fact]
    public async Task NoAceptarNoAbreLaSesion()
    {
        await _srv.Staff("pedir", Equipo);
        await SoporteSesion.Responder(false);
        Assert.False(SoporteSesion.Permiso);
        Assert.False(Nube.Servidor.De(Equipo).Pedido || Nube.Servidor.De(Equipo).Sesion);
    }

    [Fact]
    public void PermisoVencidoYPermisoViejo()
    {
        // An expired HASTA still counts as a session but grants no permission, and the line is not
        // the old format, so nothing migrates.
        File.WriteAllText(SoporteSesion.Archivo, "ACEPTADO 2020-01-01 10:00 (a pedido) HASTA 2020-01-02T10:00:00.0000000Z");
        Assert.True(SoporteSesion.EsSesion);
        Assert.False(SoporteSesion.Permiso);
        Assert.False(SoporteSesion.MigrarViejo());
        // A user file with a future HASTA grants permission even while the main file has expired.
        File.WriteAllText(SoporteSesion.ArchivoUsuario, "ACEPTADO (a pedido) HASTA " + DateTime.UtcNow.AddHours(1).ToString("O"));
        Assert.True(SoporteSesion.Permiso);
        File.Delete(SoporteSesion.ArchivoUsuario);

        // The old format without HASTA grants permission until MigrarViejo moves it to
        // soporte-aceptado.viejo.txt.
        File.WriteAllText(SoporteSesion.Archivo, "ACEPTADO 2024-03-01 10:00");
        Assert.True(SoporteSesion.Permiso);
        Assert.True(SoporteSesion.MigrarViejo());
        Assert.False(SoporteSesion.Permiso);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "soporte-aceptado.viejo.txt")));
    }

    [Fact]
    public async Task DejadoFijoSeAceptaSinCartel()
    {
        Assert.False(SoporteSesion.SinPreguntar);
        File.WriteAllText(SoporteSesion.ArchivoFijo, "FIJO");
        Assert.True(SoporteSesion.SinPreguntar);
        await _srv.Staff("pedir", Equipo);
        // With FIJO present, showing the prompt would throw and fail the test.
        SoporteSesion.MostrarPedido = _ => throw new InvalidOperationException("no hay cartel");
        await SoporteSesion.Sondear();
        // Acceptance completes asynchronously, so this waits up to 100 × 50 ms = 5 s.
        for (var i = 0; i < 100 && !SoporteSesion.Permiso; i++) await Task.Delay(50);
        Assert.True(SoporteSesion.Permiso);
    }

    [Fact]
    public async Task AvisaALaCentralSinPermiso()
    {
        Assert.True(await SoporteSesion.AvisarSinPermiso("negocio", "celular"));
        Assert.Contains(Nube.Servidor.De(Equipo).Avisos, a => a!["aparato"]!.ToString() == "celular" && !(bool)a["permitido"]!);
    }

    public void Dispose()
    {
        // Ending the session and clearing the prompt handler stops them leaking into the next
        // test.
        SoporteSesion.Terminar("fin de la prueba", true).GetAwaiter().GetResult();
        SoporteSesion.MostrarPedido = null;
        File.Delete(SoporteSesion.Archivo);
    }
}

using System.Diagnostics;
using PuntoDeVenta.Datos;

namespace PuntoDeVenta.Tests;

public class ServicioAdminTests
{
    readonly string _datos = Servidor.Temporal();

    (int Codigo, string Salida) Correr(params string[] args)
    {
        // The child process reads its data folder from VF_RESPALDO_DATOS, so each test instance
        // gets its own temporary folder.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["VF_RESPALDO_DATOS"] = _datos } };
        // The program is run through dotnet from the .dll copied beside the test assembly, named
        // after ServicioAdmin.NombreExe.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, Path.ChangeExtension(ServicioAdmin.NombreExe, ".dll")));
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Both streams are joined so the assertions match text whichever stream the program writes
        // it to.
        var salida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, salida);
    }

    [Fact]
    public void SinModoMuestraComoSeInstala()
    {
        var (codigo, salida) = Correr();
        // Without a mode the program exits with code 2 and prints usage that names --instalar.
        Assert.Equal(2, codigo);
        Assert.Contains("--instalar", salida);
    }

    [Fact]
    public void ElClienteSinServicioNoRecibeRespuesta()
    {
        var (codigo, salida) = Correr("--probar-cliente");
        Assert.Equal(0, codigo);
        Assert.Contains("Instalado=False Responde=False Guardados=0", salida);
        Assert.Contains("Limpiar: sin respuesta", salida);
    }

    [Fact]
    public void PedirSinServidorFalla()
    {
        var (codigo, salida) = Correr("--pedir", "{\"op\":\"hola\"}");
        Assert.Equal(1, codigo);
        Assert.Contains("timed out", salida);
    }

    [Fact]
    public void ProbarLimpiarContestaHechosYFallas()
    {
        var (codigo, salida) = Correr("--probar-limpiar", "[{\"Nombre\":\"Mirar\",\"Accion\":\"Ver\"},{\"Nombre\":\"Sacar\",\"Clave\":\"X\",\"Vista\":\"64\",\"Accion\":\"Desinstalar\"}]");
        Assert.Equal(0, codigo);
        // With two entries in the list, Sacar is reported at 50%.
        Assert.Contains("avance 50%: Sacar", salida);
        Assert.Contains("Hechos (0)", salida);
        Assert.Contains("Fallas (1): Sacar:", salida);
    }

    [Fact]
    public void LoSacadoDelArranqueSeGuardaYVuelve()
    {
        // Without Windows the Startup folder reads as "", so the entry resolves under the current folder.
        var antes = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Servidor.Temporal());
        try
        {
            File.WriteAllText("Caja.lnk", "acceso");
            // Otro.lnk is never created, so only Caja can be taken out of startup.
            var r = LimpiezaCompu.HacerPedidosAdmin([new PedidoAdmin { Nombre = "Caja", Arranque = "Caja.lnk", Donde = "InicioUsuario", Accion = AccionLimpieza.Normalizar },
                new PedidoAdmin { Nombre = "Otro", Arranque = "Otro.lnk", Donde = "InicioUsuario", Accion = AccionLimpieza.Normalizar }], _datos, (_, _) => { }, _ => { });
            Assert.Equal(["Ya no arranca solo: Caja (InicioUsuario)"], r.Hechos);
            Assert.Equal(["Otro: Ya no arranca solo"], r.Fallas);
            Assert.False(File.Exists("Caja.lnk"));
            // Only the removed entry is kept, and DeshacerAdmin returns it to its place.
            Assert.Single(LimpiezaCompu.Guardados(_datos));

            // The return value counts restored entries, and restoring empties the saved list.
            Assert.Equal(1, LimpiezaCompu.DeshacerAdmin(_datos, _ => { }));
            Assert.Equal("acceso", File.ReadAllText("Caja.lnk"));
            Assert.Empty(LimpiezaCompu.Guardados(_datos));
        }
        finally { Directory.SetCurrentDirectory(antes); }
    }
}

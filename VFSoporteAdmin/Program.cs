namespace VFSoporteAdmin;

using System.IO.Pipes;
using PuntoDeVenta.Datos;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    static int Main(string[] args)
    {
        // The mode comparison ignores case. An empty mode falls through to the usage text with
        // exit code 2.
        string modo = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        try
        {
            switch (modo)
            {
                case "--servicio":
                    ServiceBase.Run(new Servicio());
                    return 0;
                case "--instalar":
                    return Instalador.Instalar(args.Length > 1 ? args[1] : "");
                case "--desinstalar":
                    return Instalador.Desinstalar();
                case "--prueba-consola":
                    return Atendedor.PruebaConsola(args.Length > 1 ? args[1] : "");
                case "--pedir":
                    return Atendedor.Pedir(args.Skip(1).ToArray());
                case "--probar-cliente":
                    {
                        bool responde = ServicioAdmin.Responde(out int guardados);
                        Console.WriteLine($"Instalado={ServicioAdmin.Instalado} Responde={responde} Guardados={guardados}");
                        var resultado = ServicioAdmin.Limpiar(new[] { new PedidoAdmin { Nombre = "NoExiste", Clave = "NoExisteXYZ123", Vista = "64", Accion = AccionLimpieza.Desinstalar } },
                            (i, paso) => Console.WriteLine($"  avance {i}: {paso}"));
                        Console.WriteLine(resultado == null ? "Limpiar: sin respuesta"
                            : "Limpiar: hechos=" + string.Join(" · ", resultado.Hechos) + " fallas=" + string.Join(" · ", resultado.Fallas));
                        return 0;
                    }
                case "--probar-limpiar":
                    {
                        string ped = args.Length > 1 ? args[1] : "[]";
                        // An argument of the form @path loads the request JSON from that file
                        // instead of taking it inline.
                        if (ped.StartsWith('@')) ped = File.ReadAllText(ped[1..]);
                        LimpiezaCompu.Avance = (porcentaje, paso) => Console.WriteLine($"  avance {porcentaje}%: {paso}");
                        LimpiezaCompu.Registro = texto => Console.WriteLine($"    · {texto}");
                        var cronometro = System.Diagnostics.Stopwatch.StartNew();
                        Console.WriteLine(LimpiezaCompu.AplicarADistancia(ped));
                        Console.WriteLine($"Tardó {cronometro.Elapsed.TotalSeconds:0.0} s");
                        return 0;
                    }
                case "--informe":
                    Console.WriteLine(LimpiezaCompu.Informe());
                    return 0;
                case "--simular-borrar":
                    {
                        // With no names given, this simulates every scanned entry whose type is
                        // "programa".
                        var buscar = args.Length > 1 ? args.Skip(1) : LimpiezaCompu.Escanear()
                            .Where(p => p.Tipo == "programa").Select(p => p.Nombre);
                        foreach (var n in buscar)
                            Console.WriteLine($"{n} → {LimpiezaCompu.SimularBorrarDeRaiz(n)}");
                        return 0;
                    }
                default:
                    Console.WriteLine($"VF Soporte Admin (servicio de Venta Fácil). Se instala con: \"{ServicioAdmin.NombreExe}\" --instalar \"carpeta del programa\"");
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            Atendedor.Anotar("ERROR en " + modo + ": " + ex);
            return 1;
        }
    }
}

/// <summary>El servicio: una sola cosa, atender pedidos de la app en el canal. No limpia nada por sí mismo.</summary>
sealed class Servicio : ServiceBase
{
    Thread? _hilo;
    /// <summary>
    /// Cancelled on stop or shutdown. The Andar loop watches this token to finish.
    /// </summary>
    readonly CancellationTokenSource _parar = new();

    public Servicio()
    {
        ServiceName = "VFSoporteAdmin";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _hilo = new Thread(() =>
        {
            // Stop is passed in so the loop can stop the service itself. A crash is only logged,
            // and the service is not stopped here.
            try { Atendedor.Andar("VentaFacil.SoporteAdmin.1", false, _parar.Token, Stop); }
            catch (Exception ex) { Atendedor.Anotar("El servicio se cortó por un error: " + ex); }
        }) { IsBackground = true, Name = "Atender pedidos" };
        _hilo.Start();
    }

    protected override void OnStop()
    {
        _parar.Cancel();
        // Waits at most 5 s, so stopping never hangs past that even if the loop does not exit.
        _hilo?.Join(5000);
    }

    protected override void OnShutdown() => OnStop();
}

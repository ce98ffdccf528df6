using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using PuntoDeVenta.Datos;

namespace VFSoporteAdmin;

/// <summary>Pone y saca el servicio de Windows: sus archivos en la carpeta de instalación, el registro del servicio y su arranque.</summary>
static class Instalador
{
    const string Servicio = "VFSoporteAdmin";

    /// <summary>Copia el servicio a su carpeta, lo registra para correr con --servicio, anota la carpeta del programa y lo arranca.</summary>
    internal static int Instalar(string carpetaPrograma)
    {
        var programa = carpetaPrograma.Trim().Trim('"').TrimEnd('\\');
        if (programa == "" || !Directory.Exists(programa))
        {
            Console.Error.WriteLine($"No existe la carpeta del programa: «{programa}»");
            return 1;
        }
        Frenar();
        var destino = ServicioAdmin.CarpetaInstalado;
        Directory.CreateDirectory(destino);
        var aca = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
        if (!string.Equals(aca, Path.GetFullPath(destino).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            foreach (var archivo in Directory.GetFiles(aca))
                File.Copy(archivo, Path.Combine(destino, Path.GetFileName(archivo)), true);

        var binario = $"\"{ServicioAdmin.ExeInstalado}\" --servicio";
        var codigo = Instalado()
            ? Sc("config", Servicio, "binPath=", binario, "start=", "auto")
            : Sc("create", Servicio, "binPath=", binario, "start=", "auto", "obj=", "LocalSystem", "DisplayName=", ServicioAdmin.NombreExe.Replace(".exe", ""));
        if (codigo != 0) return codigo;
        using (var parametros = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Services\{Servicio}\Parameters"))
            parametros.SetValue("Programa", programa);
        using var sc = new ServiceController(Servicio);
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Atendedor.Anotar($"Instalado para el programa de {programa}");
        return 0;
    }

    /// <summary>Frena y saca el servicio.</summary>
    internal static int Desinstalar()
    {
        if (!Instalado()) return 0;
        Frenar();
        return Sc("delete", Servicio);
    }

    /// <summary>Desde el servicio mismo, cuando el programa ya no está: lo saca del registro (Windows lo borra al frenarse).</summary>
    internal static void SacarseSolo()
    {
        try { Atendedor.Anotar($"Se saca el servicio (sc delete: código {Sc("delete", Servicio)})"); }
        catch (Exception ex) { Atendedor.Anotar("No se pudo sacar el servicio: " + ex.Message); }
    }

    static bool Instalado() => ServiceController.GetServices().Any(s => s.ServiceName == Servicio);

    static void Frenar()
    {
        if (!Instalado()) return;
        using var sc = new ServiceController(Servicio);
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    static int Sc(params string[] argumentos)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in argumentos) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        p.WaitForExit();
        return p.ExitCode;
    }
}

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace PuntoDeVenta.Datos;

/// <summary>
/// El control remoto del soporte visto desde el programa: el código de esta compu, el registro, el
/// permiso, el timbre que despierta al que sondea, el ayudante y el corte del control con privilegios.
/// </summary>
public static class ControlRemoto
{
    /// <summary>El código estable de esta compu (el «equipo» de cada llamada a la nube): 8 letras y dígitos.</summary>
    public static string CodigoEquipo()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..8];

    /// <summary>Una línea en el registro del programa.</summary>
    public static void Anotar(string tipo, string texto)
    {
        try
        {
            Directory.CreateDirectory(RespaldoCompu.Carpeta);
            File.AppendAllText(Path.Combine(RespaldoCompu.Carpeta, "registro.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {tipo}  {texto.Replace("\r", " ").Replace("\n", " ")}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>El permiso del soporte (ver <see cref="SoporteSesion.Permiso"/>).</summary>
    public static bool Permiso() => SoporteSesion.Permiso;

    /// <summary>Corta el control remoto con privilegios (lo cierra el servicio) y anota por qué.</summary>
    public static void Cortar(string porque)
        => Anotar("SOPORTE", $"Se corta el control remoto ({porque}): {ServicioAdmin.CerrarControlAdmin() ?? "el servicio no está instalado"}");

    /// <summary>Despierta al que sondea la nube para que no espere su próxima vuelta.</summary>
    public static class Timbre
    {
        public static Action? AlDespertar;

        public static void Despertar()
        {
            try { AlDespertar?.Invoke(); }
            catch { }
        }
    }

    /// <summary>El ayudante del soporte, que atiende con el programa cerrado.</summary>
    public static class Ayudante
    {
        public const string NombreExe = "VF Soporte.exe";

        /// <summary>Si el archivo del ayudante está en la carpeta del programa y no anda, lo abre.</summary>
        public static void Asegurar(bool abrir)
        {
            var exe = Path.Combine(AppContext.BaseDirectory, NombreExe);
            if (!abrir || !File.Exists(exe)) return;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(NombreExe)))
                using (p)
                    if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) return;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory })?.Dispose();
            Anotar("SOPORTE", "Se abrió el ayudante del soporte");
        }
    }
}

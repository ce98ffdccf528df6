namespace PuntoDeVenta.Datos;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

public sealed class ResultadoBorrarDeRaiz
{
    public bool Bien { get; set; }
    public bool AlReiniciar { get; set; }
    public string PorQue { get; set; } = "";
}

public static class ServicioAdmin
{
    public const int Version = 2;
    public const string NombreExe = "VF Soporte Admin.exe";

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint acceso, bool heredar, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint proceso, uint formato, StringBuilder nombre, ref uint largo);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    /// <summary>Ruta del programa de un extremo del canal: el del servidor o el del cliente (según <paramref name="servidor"/>).</summary>
    public static string? RutaDelProceso(nint pipe, bool servidor)
    {
        // Asks Windows for the process id of the chosen end of the pipe. If that call fails there
        // is no process to look up, so the result is null.
        if (!(servidor ? GetNamedPipeServerProcessId(pipe, out uint p) : GetNamedPipeClientProcessId(pipe, out p))) return null;
        // Access right 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which is enough for
        // QueryFullProcessImageNameW.
        var proc = OpenProcess(0x1000, false, p);
        if (proc == nint.Zero) return null;
        try
        {
            var nombre = new StringBuilder(1024);
            // On input this is the buffer size in characters, and on success the call overwrites
            // it with the length written. Paths longer than 1024 characters make the call fail and
            // the result null.
            uint largo = (uint)nombre.Capacity;
            return QueryFullProcessImageNameW(proc, 0, nombre, ref largo) ? nombre.ToString() : null;
        }
        finally { CloseHandle(proc); }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerSessionId(nint pipe, out uint sesion);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint p);

    private static bool EsElServicio(NamedPipeClientStream pipe)
    {
        // El servicio corre en la sesión 0. Si el canal tiene otro dueño no le damos órdenes.
        return GetNamedPipeServerSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out uint sesion) && sesion == 0;
    }

    public static string CarpetaInstalado => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Venta Facil");

    public static string ExeInstalado => Path.Combine(CarpetaInstalado, NombreExe);

    public static bool Instalado
    {
        get
        {
            try
            {
                using var clave = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\VFSoporteAdmin");
                // The service counts as installed as soon as its registry key exists under
                // Services. It may still be stopped or not answering.
                return clave != null;
            }
            catch { return false; }
        }
    }

    public static bool Responde(out int guardados) => Responde(out guardados, out _);

    public static bool Responde(out int guardados, out int version)
    {
        guardados = 0;
        version = 0;
        // The pipe is only tried when the service is installed. Without this, every call would
        // wait out the 1500 ms connect timeout.
        if (!Instalado) return false;
        var r = Pedir(new JsonObject { ["op"] = "hola" }, null, 1500, TimeSpan.FromSeconds(5));
        if (r == null) return false;
        guardados = Entero(r["guardados"]);
        version = Entero(r["version"]);
        // Both outputs are filled whenever there was a reply. The result is true only if "permiso"
        // is a real JSON true; a missing field or any other value gives false.
        return r["permiso"] is JsonValue v && v.TryGetValue<bool>(out var p) && p;
    }

    public static ResultadoLimpieza? Limpiar(IReadOnlyList<PedidoAdmin> pedidos, Action<int, string> avance)
    {
        var r = Pedir(new JsonObject
        {
            ["op"] = "limpiar",
            ["pedidos"] = JsonSerializer.SerializeToNode(pedidos.Select(p => new { p.Nombre, p.Clave, p.Vista, p.Arranque, p.Donde, Accion = p.Accion.ToString() }).ToList()),
        }, avance, 3000, TimeSpan.FromMinutes(10));
        return r == null ? null : Resultado(r);
    }

    public static ResultadoLimpieza? Deshacer()
    {
        var r = Pedir(new JsonObject { ["op"] = "deshacer" }, null, 3000, TimeSpan.FromMinutes(2));
        return r == null ? null : Resultado(r);
    }

    /// <summary>Abre un archivo que necesita permisos de Administrador y aguarda a que termine.</summary>
    public static string? AbrirComoAdmin(string ruta, string argumentos = "")
    {
        if (!Instalado) return null;
        var r = Pedir(new JsonObject { ["op"] = "abrir", ["ruta"] = ruta, ["args"] = argumentos }, null, 3000, TimeSpan.FromSeconds(30));
        if (r == null) return null;
        var res = Resultado(r);
        // Returns the first done message or, if there is none, the first failure. Only one message
        // goes back to the caller.
        return res.Hechos.Concat(res.Fallas).FirstOrDefault() ?? "Sin respuesta";
    }

    /// <summary>Pide al servicio la operación «sistema» con el archivo de sesión del usuario y devuelve lo que contestó.</summary>
    public static string? PrenderSistema(string archivoSesionUsuario)
    {
        if (!Instalado) return null;
        var r = Pedir(new JsonObject { ["op"] = "sistema", ["sesion"] = archivoSesionUsuario }, null, 3000, TimeSpan.FromSeconds(20));
        if (r == null) return "el servicio no contestó";
        var res = Resultado(r);
        // The first message of any kind is returned as-is, even when it reports success.
        var falla = res.Hechos.Concat(res.Fallas).FirstOrDefault();
        if (falla == null)
        {
            // With no messages, an explicit "permiso": false is turned into its own message. A
            // missing or true value gives "sin respuesta".
            if (r["permiso"] is not JsonValue v || !v.TryGetValue<bool>(out var permiso) || permiso) return "sin respuesta";
            falla = "el servicio no ve el permiso";
        }
        return falla;
    }

    /// <summary>Pide al servicio la operación «cerrar_control» y devuelve lo que contestó.</summary>
    public static string? CerrarControlAdmin()
    {
        if (!Instalado) return null;
        var r = Pedir(new JsonObject { ["op"] = "cerrar_control" }, null, 3000, TimeSpan.FromSeconds(30));
        if (r == null) return "el servicio no contestó";
        var res = Resultado(r);
        return res.Hechos.Concat(res.Fallas).FirstOrDefault() ?? "sin respuesta";
    }

    /// <summary>Quién está del otro lado del canal.</summary>
    public static uint PidDelCliente(nint pipe) => GetNamedPipeClientProcessId(pipe, out uint p) ? p : 0;

    static ResultadoLimpieza Resultado(JsonObject fin)
    {
        var r = new ResultadoLimpieza();
        // Non-array fields are ignored, and null or empty entries are dropped, so both lists hold
        // only non-empty text.
        if (fin["hechos"] is JsonArray h) r.Hechos.AddRange(h.Select(x => x?.ToString() ?? "").Where(x => x != ""));
        if (fin["fallas"] is JsonArray f) r.Fallas.AddRange(f.Select(x => x?.ToString() ?? "").Where(x => x != ""));
        return r;
    }

    /// <summary>
    /// Anything that is not an int JSON value reads as 0.
    /// </summary>
    static int Entero(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var x) ? x : 0;

    /// <summary>Manda un pedido y espera la última línea. Cada línea que llega antes (avance) se entrega al caller.</summary>
    static JsonObject? Pedir(JsonObject pedido, Action<int, string>? avance, int esperaConectar, TimeSpan esperaCadaLinea)
    {
        JsonObject? resultado = null;
        try
        {
            using var pipe = new NamedPipeClientStream(".", "VentaFacil.SoporteAdmin.1",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // Throws on timeout. The throw is caught below, and the call returns null.
            pipe.Connect(esperaConectar);
            // This check runs before anything is written, so the request never goes to a pipe
            // owned by another session.
            if (!EsElServicio(pipe)) return null;  // el canal no es de nuestro servicio
            using var w = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
                { AutoFlush = true, NewLine = "\n" };
            using var r = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            w.WriteLine(pedido.ToJsonString());
            while (true)
            {
                // The timeout restarts for every line. A long job only has to keep sending
                // progress more often than esperaCadaLinea.
                using var cancelar = new CancellationTokenSource(esperaCadaLinea);
                string? linea = r.ReadLineAsync(cancelar.Token).AsTask().GetAwaiter().GetResult();
                // If the server closes the pipe without a line holding "fin", the result stays
                // null.
                if (linea == null) break;
                // Lines that are not JSON objects are skipped. Text that is not JSON at all
                // throws, which ends the request with null.
                if (JsonNode.Parse(linea) is not JsonObject obj) continue;
                if (obj["fin"] != null) { resultado = obj; break; }
                avance?.Invoke(Entero(obj["i"]), obj["paso"]?.ToString() ?? "");
            }
        }
        catch { /* el servicio anda mal o no está: el caller decide qué hacer */ }
        return resultado;
    }

    static string MarcaPedido => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VentaFacil",
        "servicio-admin-pedido.txt");

    /// <summary>
    /// Una sola vez por máquina, y solo con el soporte aceptado: pide el permiso de Windows e instala el servicio.
    /// </summary>
    public static void OfrecerInstalarUnaVez(string carpetaPrograma, Action<string> anotar)
    {
        try
        {
            var exe = Path.Combine(carpetaPrograma, NombreExe);
            var dejo = Path.Combine(carpetaPrograma, "soporte-aceptado.txt");
            // The offer is made only when the service is not installed, its exe is in the program
            // folder, and the consent file contains ACEPTADO.
            if (Instalado || !File.Exists(exe) || !File.Exists(dejo) || !File.ReadAllText(dejo).Contains("ACEPTADO")) return;
            var pedido = MarcaPedido;
            // The mark file makes this a one-time offer per user profile: once it is written, the
            // UAC prompt is never shown again, even if the install failed.
            if (File.Exists(pedido) || Environment.GetEnvironmentVariable("VF_PRUEBA") == "1") return;
            Directory.CreateDirectory(Path.GetDirectoryName(pedido)!);
            File.WriteAllText(pedido, $"{DateTime.Now:yyyy-MM-dd HH:mm} se pidió el permiso para instalar {NombreExe.Replace(".exe", "")}");
            // The trailing backslash is trimmed because a final \ before the closing quote would
            // escape it in the command line.
            using var p = Process.Start(new ProcessStartInfo(exe, $"--instalar \"{carpetaPrograma.TrimEnd('\\')}\"")
                { Verb = "runas", UseShellExecute = true, WorkingDirectory = carpetaPrograma });
            // The wait is capped at 2 minutes. If the process is still running after that, the
            // exit code is reported as "?".
            p?.WaitForExit(120_000);
            anotar($"{NombreExe.Replace(".exe", "")}: {(Instalado ? "instalado (dieron el «Sí» de Windows una vez)" : $"no quedó instalado (código {(p?.HasExited == true ? p!.ExitCode.ToString() : "?")})")}");
        }
        catch (Win32Exception) { anotar($"{NombreExe.Replace(".exe", "")}: no dieron el «Sí» de Windows; la limpieza a distancia sigue con el cartel"); }
        catch (Exception ex) { anotar($"{NombreExe.Replace(".exe", "")}: {ex.Message}"); }
    }

}

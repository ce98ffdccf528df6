using System.Diagnostics;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Instalador
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Escribe en Program Files: hay que abrirlo como administrador. "--elevado" evita
            // repetir, y "--destino" marca la reabierta.
            if (!EsAdministrador() && !Environment.GetCommandLineArgs().Contains("--destino")
                && !Environment.GetCommandLineArgs().Contains("--elevado"))
            {
                try
                {
                    // Each argument is put back in quotes so paths with spaces survive the
                    // relaunch.
                    var resto = Environment.GetCommandLineArgs().Skip(1)
                        .Select(a => "\"" + a + "\"").Append("--elevado");
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, string.Join(" ", resto))
                    { UseShellExecute = true, Verb = "runas" });
                    // This copy exits only after the elevated copy has been launched; if the UAC
                    // prompt is refused, Start throws and this copy keeps running without
                    // elevation.
                    return;
                }
                catch { /* si no acepta el escudo, abre igual */ }
            }
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana());
        }

        internal static bool EsAdministrador()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    internal static class Liberar
    {
        public const string Servicio = "VFSoporteAdmin";
        const int MOVEFILE_REPLACE_EXISTING = 0x1, MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr h, int formato, StringBuilder ruta, ref int largo);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool MoveFileExW(string origen, string? destino, int opciones);

        // Ruta del archivo de CADA proceso abierto, con query-information limitado. No depende de
        // MainModule ni de la enumeración de módulos.
        public static string? RutaDe(int pid)
        {
            var h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int largo = sb.Capacity;
                // On success largo holds the number of characters written, without the terminating
                // null.
                return QueryFullProcessImageNameW(h, 0, sb, ref largo) ? sb.ToString(0, largo) : null;
            }
            finally { CloseHandle(h); }
        }

        // --- el servicio de VFSoporteAdmin ---
        // El instalador lo frena primero y después lo vuelve a arrancar.

        static string Sc(string argumentos)
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), argumentos)
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                using var p = Process.Start(psi)!;
                string s = p.StandardOutput.ReadToEnd();
                // The output is read to the end before waiting, so a full pipe cannot block
                // sc.exe.
                p.WaitForExit(15000);
                return s;
            }
            catch { return ""; }
        }

        // 4 RUNNING · 3 STOP_PENDING · 2 START_PENDING · 1 STOPPED · 0 no está instalado
        static int Estado()
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                Sc("query " + Servicio), @":\s*(\d)\s+[A-Z_]+");
            // The regex takes the single digit after the colon on the STATE line; empty sc output,
            // such as a service that does not exist, yields 0.
            return m.Success ? m.Groups[1].Value[0] - '0' : 0;
        }

        public static bool FrenarServicio(Action<string> anotar)
        {
            int antes = Estado();
            anotar("servicio: estado " + antes);
            // Returning false means the service was not running, so the caller does not need to
            // restart it.
            if (antes == 0 || antes == 1) return false;        // no está o ya está parado
            Sc("stop " + Servicio);
            // Waits up to 40 × 500 ms, about 20 seconds, for the service to report stopped or
            // missing.
            for (int i = 0; i < 40 && Estado() is not (0 or 1); i++) Thread.Sleep(500);
            anotar("servicio frenado (estado " + Estado() + ")");
            return true;
        }

        public static void ArrancarServicio()
        {
            int e = Estado();
            // A service that is missing or already running is not started again.
            if (e is 0 or 4) return;
            Sc("start " + Servicio);
        }

        // --- procesos que tienen los archivos abiertos ---

        // Procesos abiertos adentro de esa carpeta, por ruta; si la ruta no se puede leer, el nombre
        // alcanza para los del VF Soporte (cuando se pide por nombre).
        public static List<Process> Dentro(string carpeta, bool porNombre)
        {
            var lista = new List<Process>();
            // The trailing backslash keeps a sibling folder whose name only starts with the same
            // text from matching as if it were inside.
            string raiz = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
            int este = Environment.ProcessId;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Process ids 0 and 4 are the idle and System processes, which can never be
                    // opened or killed.
                    if (p.Id == este || p.Id <= 4) { p.Dispose(); continue; }
                    string? ruta = RutaDe(p.Id);
                    bool esSoporte = p.ProcessName.Equals("VF Soporte", StringComparison.OrdinalIgnoreCase)
                        || p.ProcessName.StartsWith("VFSoporte", StringComparison.OrdinalIgnoreCase);
                    // A readable path always decides; the name is used only when the path cannot
                    // be read and the caller asked for matching by name.
                    bool encontrado = ruta != null
                        ? ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)
                        : esSoporte && porNombre;
                    if (encontrado) lista.Add(p); else p.Dispose();
                }
                catch { p.Dispose(); }
            }
            return lista;
        }

        public static List<string> CerrarTodo(string carpeta, Action<string> anotar, bool porNombre = true)
        {
            try { Process.EnterDebugMode(); } catch { } // SeDebugPrivilege: sin él el Kill puede salir con «Acceso denegado»
            var trabados = new List<string>();
            // Up to four rounds, because killing one process can let another start up from the
            // same folder; the list of stuck processes reflects only the last round.
            for (int intento = 0; intento < 4; intento++)
            {
                var lista = Dentro(carpeta, porNombre);
                trabados.Clear();
                if (lista.Count == 0) break;
                foreach (var p in lista)
                    using (p)
                    {
                        string nombre = p.ProcessName;
                        try
                        {
                            p.Kill();
                            if (!p.WaitForExit(5000)) trabados.Add(nombre);
                            else anotar("cerrado " + nombre + " (" + p.Id + ")");
                        }
                        catch
                        {
                            // sin permiso (o ya no era nuestro) → taskkill del sistema
                            try
                            {
                                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                                    "/F /PID " + p.Id) { CreateNoWindow = true, UseShellExecute = false };
                                using var tk = Process.Start(psi); tk?.WaitForExit(8000);
                            }
                            catch { }
                            // A process that was already gone throws on HasExited and is not
                            // counted as stuck.
                            try { if (!p.HasExited) trabados.Add(nombre); } catch { }
                        }
                    }
                Thread.Sleep(700);
            }
            Thread.Sleep(500);
            return trabados;
        }

        // Bajar el .exe adentro de la carpeta. Si de verdad está abierto, el viejo pasa a
        // «<archivo>.viejo-<hora>» en la misma carpeta y el nuevo entra enseguida.
        // Devuelve true si programó el reemplazo para el reinicio.
        public static bool Extraer(ZipArchiveEntry entrada, string destino, string carpetaPrograma,
            Action<string> anotar, bool porNombre)
        {
            // Every attempt before the ninth that hits an IOException sleeps a second and retries,
            // so a busy file is tried up to nine times; attempts three and six first close the
            // processes in the program folder again.
            for (int i = 0; ; i++)
            {
                try
                {
                    entrada.ExtractToFile(destino, overwrite: true);
                    return false;
                }
                catch (IOException) when (i < 8)
                {
                    // a medio cerrar: el proceso todavía tiene el archivo abierto
                    if (i == 2 || i == 5) CerrarTodo(carpetaPrograma, anotar, porNombre);
                    Thread.Sleep(1000);
                }
                catch (IOException)
                {
                    break;                                      // de verdad usado → el viejo a un lado
                }
                catch (UnauthorizedAccessException) when (File.Exists(destino))
                {
                    // An UnauthorizedAccessException on an existing file is retried only until the
                    // fourth attempt, clearing attributes such as read-only, then it falls through
                    // to the rename path like a busy file.
                    if (i >= 3) break;
                    try { File.SetAttributes(destino, FileAttributes.Normal); } catch { }
                    Thread.Sleep(1000);
                }
            }

            anotar("en uso: " + destino);
            try
            {
                // El nombre con la hora, para no pisar un viejo anterior.
                string temp = destino + ".viejo-" + DateTime.Now.ToString("HHmmss");
                // Windows lets an open executable be renamed but not overwritten, so moving the
                // old file aside frees the name for the new one while the running process keeps
                // its handle.
                File.Move(destino, temp);
                // Passing a null destination with MOVEFILE_DELAY_UNTIL_REBOOT schedules the
                // renamed file for deletion at the next restart; a failure here is ignored because
                // the new file can still be extracted. If it can't, the old file goes back to its
                // name, where the scheduled deletion no longer finds it.
                try { MoveFileExW(temp, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { }   // al reiniciar lo borra
                try { entrada.ExtractToFile(destino, overwrite: true); }        // y baja el nuevo enseguida
                catch { File.Delete(destino); File.Move(temp, destino); throw; } // si no baja, el viejo vuelve a su lugar
                anotar("renombrado el viejo: " + temp);
                return false;
            }
            catch (Exception e)
            {
                anotar("no se pudo renombrar: " + e.Message);
            }

            // Último recurso: dejarlo al lado y programar el reemplazo para el reinicio.
            string proximo = destino + ".nuevo";
            // The ".nuevo" copy is overwritten if an earlier run left one, so only the latest
            // version waits for the restart.
            entrada.ExtractToFile(proximo, overwrite: true);
            if (!MoveFileExW(proximo, destino, MOVEFILE_DELAY_UNTIL_REBOOT | MOVEFILE_REPLACE_EXISTING))
                throw new IOException("En Uso: " + Path.GetFileName(destino), unchecked((int)0x80070020));
            anotar("queda para el reinicio: " + destino);
            return true;
        }

        // HResult crudo garantiza que Win32Exception (ERROR_ACCESS_DENIED) caiga también en el
        // primer filtro y no escape el resumen.
        public static string Traducir(Exception ex, string carpeta)
        {
            // The low 16 bits of an HRESULT of the form 0x8007xxxx are the Win32 error code, for
            // example 0x80070020 gives 32.
            int win32 = ex.HResult & 0xFFFF;
            if (ex is UnauthorizedAccessException || win32 == 5)
                return "Windows No Dejó Escribir En " + carpeta + ".\nCerrá El Instalador, Tocalo Con El Botón Derecho → «Ejecutar Como Administrador» Y Probá De Nuevo.";
            // Errors 32 and 33 are the sharing and lock violations that remain when a process
            // still holds the file.
            if (win32 == 32 || win32 == 33)
                return "Un Archivo De Venta Fácil Sigue Abierto Por Otro Programa" + (ex.Message.StartsWith("En Uso: ") ? " (" + ex.Message.Substring(8) + ")" : "") + ".\nReiniciá La Compu Y Volvé A Abrir El Instalador.";
            // Errors 112 and 39 both mean the disk is full.
            if (win32 == 112 || win32 == 39)
                return "No Hay Lugar En El Disco. Liberá Espacio (Borrá Archivos Que No Uses) Y Probá De Nuevo.";
            if (ex is InvalidDataException)
                return "El Instalador Está Dañado (Se Bajó Mal). Bajalo De Nuevo Y Probá Otra Vez.";
            return "Algo Salió Mal Al Copiar El Programa. Reiniciá La Compu Y Probá De Nuevo.\n(Detalle: " + ex.Message + ")";
        }
    }
}

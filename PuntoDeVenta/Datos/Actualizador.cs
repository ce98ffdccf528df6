using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace PuntoDeVenta.Datos;

/// <summary>
/// Actualiza el programa: baja la versión nueva (solo lo que cambió o el paquete completo), la revisa con
/// SHA-256 y deja que un guion reemplace los archivos del programa, guardando lo anterior para volver atrás
/// si la versión nueva no arranca.
/// </summary>
public static class Actualizador
{
    private const string HostOficial = "descargas.example";

    /// <summary>Versión instalada (la revisión de PuntoDeVenta.dll); 0 si no se puede leer.</summary>
    public static int VersionActual
    {
        get
        {
            try { return VersionInstalada(); }
            catch { return 0; }
        }
    }

    /// <summary>Versión del programa (la revisión de PuntoDeVenta.dll); 0 si no se puede leer.</summary>
    public static int VersionDelPrograma
    {
        get
        {
            try { return VersionInstalada(); }
            catch { return 0; }
        }
    }

    /// <summary>Lee la revisión de la versión de PuntoDeVenta.dll en la carpeta del programa.</summary>
    public static int VersionInstalada()
    {
        try
        {
            return AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "PuntoDeVenta.dll")).Version?.Revision ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    public static string TextoVersion => $"Versión {VersionDelPrograma}";

    /// <summary>
    /// Carpeta de trabajo de la actualización. Se puede mover por variable de entorno.
    /// </summary>
    internal static string CarpetaDeTrabajo =>
        string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VF_ACTUALIZACION_TRABAJO"))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRex", "actualizacion")
            : Environment.GetEnvironmentVariable("VF_ACTUALIZACION_TRABAJO")!;

    /// <summary>
    /// La URL solo se acepta si apunta al host oficial por HTTPS. La variable VF_ACTUALIZACION_PRUEBA deja
    /// usar una copia local para las pruebas.
    /// </summary>
    private static bool UrlPermitida(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u)) return false;
        // The host is compared without regard to case, and only https is accepted for the official
        // host. Local hosts are allowed over any scheme, but only while VF_ACTUALIZACION_PRUEBA is
        // set to something other than blank.
        if (u.Scheme == Uri.UriSchemeHttps && u.Host.Equals(HostOficial, StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VF_ACTUALIZACION_PRUEBA"))
            && (u.Host == "127.0.0.1" || u.Host == "localhost");
    }

    /// <summary>Por qué falló la última actualización.</summary>
    public static string? UltimoMotivo { get; private set; }

    /// <summary>
    /// La huella del manifiesto va pegada en la URL después de un numeral (m=...): se separa para no
    /// mandársela al servidor.
    /// </summary>
    private static (string url, string manifestSha) SepararUrl(string url)
    {
        int i = url.IndexOf('#');
        // With no '#', the hash is empty, which disables the partial update. If "m=" appears more
        // than once, the last one wins.
        if (i < 0) return (url, "");
        string huella = "";
        foreach (string par in url[(i + 1)..].Split('&'))
            if (par.StartsWith("m=", StringComparison.Ordinal)) huella = par[2..];
        return (url[..i], huella);
    }

    /// <summary>
    /// Pasa una ruta relativa del paquete a ruta absoluta dentro de la carpeta; las rutas que se salen de la
    /// carpeta se descartan.
    /// </summary>
    private static string RutaSegura(string carpeta, string relativa)
    {
        string full = Path.GetFullPath(Path.Combine(carpeta, relativa.Replace('/', '\\')));
        // The trailing separator stops a sibling folder such as "app2" from passing the prefix
        // check against "app".
        string baseDir = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La actualización trae una ruta que no corresponde: " + relativa);
        return full;
    }

    private static string HuellaDeArchivo(string ruta)
    {
        using FileStream fs = File.OpenRead(ruta);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Baja la versión nueva. Si la URL trae la huella del manifiesto y la variable
    /// VF_ACTUALIZACION_COMPLETA no es 1, se prueba traer nada más que lo que cambió; si eso falla, se baja
    /// el paquete completo.
    /// </summary>
    public static async Task<string> PrepararAsync(AvisoVersion aviso, IProgress<(string, double)> progreso,
        CancellationToken cancelar, bool forzar = false)
    {
        UltimaBajadaPorPartes = false;
        UltimoFalloPorPartes = "";
        var (url, huella) = SepararUrl(aviso.Url);
        // Setting VF_ACTUALIZACION_COMPLETA to exactly "1" skips the partial attempt. With no
        // manifest hash in the URL, the partial path is not possible at all.
        if (huella != "" && Environment.GetEnvironmentVariable("VF_ACTUALIZACION_COMPLETA") != "1")
        {
            try
            {
                string carpeta = await PrepararPorPartesAsync(aviso, url, huella, progreso, cancelar, forzar);
                UltimaBajadaPorPartes = true;
                return carpeta;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                UltimoFalloPorPartes = ex.Message;
                progreso.Report(("Bajando El Paquete Completo…", 0));
            }
        }
        return await PrepararCompletoAsync(aviso, progreso, cancelar);
    }

    /// <summary>Si la última bajada fue por partes.</summary>
    public static bool UltimaBajadaPorPartes { get; private set; }

    /// <summary>
    /// Actualización por partes: abre el paquete, revisa la lista de archivos con la huella publicada y saca
    /// SOLO los archivos que cambiaron (o todos si se fuerza), revisando el SHA-256 de cada uno. Si algo no
    /// calza, falla.
    /// </summary>
    private static async Task<string> PrepararPorPartesAsync(AvisoVersion aviso, string url, string huellaManifiesto,
        IProgress<(string, double)> progreso, CancellationToken cancelar, bool forzar = false)
    {
        if (!UrlPermitida(aviso.Url))
            throw new InvalidOperationException("La dirección de la actualización no es la oficial.");

        string raiz = CarpetaDeTrabajo;
        // The previous attempt's folder is cleared so leftover files cannot be mixed in. A failed
        // delete is ignored, and CreateDirectory still works on the existing folder.
        try { if (Directory.Exists(raiz)) Directory.Delete(raiz, true); } catch { }
        string carpeta = Path.Combine(raiz, "nuevo");
        Directory.CreateDirectory(carpeta);
        string destino = AppContext.BaseDirectory;

        progreso.Report(("Buscando Qué Cambió…", 0.02));
        return await Task.Run(() =>
        {
            using FlujoHttp flujo = FlujoHttp.Abrir(Http, url, cancelar);
            using var zip = new ZipArchive(flujo, ZipArchiveMode.Read, leaveOpen: true);
            var entradas = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            // Entry names are normalised to forward slashes and looked up without regard to case,
            // so manifest paths match whether the zip was built on Windows or not. If two entries
            // differ only in case, the last one wins.
            foreach (ZipArchiveEntry e in zip.Entries) entradas[e.FullName.Replace('\\', '/')] = e;

            if (!entradas.TryGetValue("manifiesto.json", out ZipArchiveEntry? entManif))
                throw new InvalidDataException("El paquete no trae la lista de archivos.");
            // The manifest is read fully into memory so the hash is taken over exactly the bytes
            // that get parsed.
            byte[] manifBytes;
            using (Stream ms1 = entManif.Open()) { using var caja = new MemoryStream(); ms1.CopyTo(caja); manifBytes = caja.ToArray(); }
            // The manifest hash comes from the URL fragment, not from the server, so a tampered
            // package cannot also supply a matching hash. Comparing hex without regard to case
            // lets published hashes in either case match.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(manifBytes)), huellaManifiesto, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("La lista de archivos del paquete no es la que publicó tu proveedor.");

            var arbol = System.Text.Json.Nodes.JsonNode.Parse(manifBytes);
            if (arbol?["archivos"] is not System.Text.Json.Nodes.JsonArray lista)
                throw new InvalidDataException("La lista de archivos está vacía.");

            var pendientes = new List<(string ruta, string sha, ZipArchiveEntry ent)>();
            bool haySupervisorExe = false, haySupervisorDll = false;
            foreach (var n in lista)
            {
                string ruta = (string?)n!["ruta"] ?? "";
                long tamano = (long?)n!["tamano"] ?? -1;
                string sha = (string?)n!["sha256"] ?? "";
                // A missing field, or a negative size, makes the whole list invalid rather than
                // skipping that entry.
                if (ruta == "" || sha == "" || tamano < 0)
                    throw new InvalidDataException("La lista de archivos viene mal armada.");
                haySupervisorExe |= string.Equals(ruta, "PuntoDeVenta.exe", StringComparison.OrdinalIgnoreCase);
                haySupervisorDll |= string.Equals(ruta, "PuntoDeVenta.dll", StringComparison.OrdinalIgnoreCase);

                // Every manifest path must stay inside the install folder before it is even
                // compared. A path like "../x" throws here and sends the update to the
                // full-package path.
                string dest = RutaSegura(destino, ruta);
                bool yaEsta = false;
                try
                {
                    // forzar = reinstalación del mismo paquete: se sacan TODOS, aunque ya parezcan estar bien.
                    yaEsta = !forzar
                        && File.Exists(dest) && new FileInfo(dest).Length == tamano
                        && string.Equals(HuellaDeArchivo(dest), sha, StringComparison.OrdinalIgnoreCase);
                }
                catch { }
                if (!yaEsta)
                {
                    if (!entradas.TryGetValue(ruta, out ZipArchiveEntry? ent))
                        throw new InvalidDataException("Falta un archivo en el paquete: " + ruta);
                    pendientes.Add((ruta, sha, ent));
                }
            }
            // Both PuntoDeVenta.exe and .dll must be listed in the manifest, because the script
            // launches the exe and the version is read from the dll. An empty pending list also
            // throws, so "nothing changed" falls back to the full download.
            if (!haySupervisorExe || !haySupervisorDll || pendientes.Count == 0)
                throw new InvalidDataException("La actualización no trae nada para cambiar o viene incompleta.");

            // Progress is based on compressed sizes, and Math.Max(1, …) keeps the division away
            // from zero. For example, 3 MB done of 12 MB reports 0.05 + 0.9 × 0.25 = 0.275.
            long totalBytes = Math.Max(1,
                pendientes.Sum(pnd => pnd.ent.CompressedLength));
            long hechos = 0;
            foreach (var (ruta, sha, ent) in pendientes)
            {
                // Cancellation is checked between files, so a single file that has already started
                // is always finished first.
                cancelar.ThrowIfCancellationRequested();
                string dest = RutaSegura(carpeta, ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using (Stream sal = ent.Open())
                using (FileStream final = File.Create(dest)) sal.CopyTo(final);
                // se revisa el archivo ya extraído antes de usarlo.
                if (!string.Equals(HuellaDeArchivo(dest), sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Un archivo bajado no es el correcto: " + ruta);
                hechos += ent.CompressedLength;
                double mb = totalBytes / (1024.0 * 1024.0);
                progreso.Report(
                    ($"Bajando Solo Lo Que Cambió…  {hechos / (1024.0 * 1024):N1} MB De {mb:N1} MB",
                     0.05 + 0.9 * Math.Min(1.0, (double)hechos / totalBytes)));
            }
            progreso.Report(("Lista", 1.0));
            return carpeta;
        }, cancelar);
    }

    /// <summary>El paquete completo (camino de respaldo).</summary>
    private static async Task<string> PrepararCompletoAsync(AvisoVersion aviso, IProgress<(string, double)> progreso,
        CancellationToken cancelar)
    {
        if (!UrlPermitida(aviso.Url))
            throw new InvalidOperationException("La dirección de la actualización no es la oficial.");

        string raiz = CarpetaDeTrabajo;
        try { if (Directory.Exists(raiz)) Directory.Delete(raiz, true); } catch { /* queda el del intento pasado */ }
        Directory.CreateDirectory(raiz);
        string zip = Path.Combine(raiz, "paquete.zip");

        progreso.Report(("Conectando…", 0));
        string shaReal;
        (string urlSola, _) = SepararUrl(aviso.Url);  // la huella va después del numeral y no se le manda al servidor
        using (HttpResponseMessage respuesta = await Http.GetAsync(
                   urlSola, HttpCompletionOption.ResponseHeadersRead, cancelar))
        {
            respuesta.EnsureSuccessStatusCode();
            // When the server sends no Content-Length, the size from the notice is used instead.
            // The displayed total is never less than what has already been read.
            long total = respuesta.Content.Headers.ContentLength ?? aviso.Tamano;
            await using Stream entrada = await respuesta.Content.ReadAsStreamAsync(cancelar);
            await using FileStream salida = File.Create(zip);
            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[81920];
            long leido = 0;
            int n;
            while ((n = await entrada.ReadAsync(buffer, cancelar)) > 0)
            {
                await salida.WriteAsync(buffer.AsMemory(0, n), cancelar);
                sha.AppendData(buffer, 0, n);
                leido += n;
                progreso.Report(($"Descargando…  {leido / 1048576} MB De {Math.Max(total, leido) / 1048576} MB",
                    total > 0 ? 0.8 * Math.Min(1, (double)leido / total) : 0.4));
            }
            // The hash is computed while streaming, so the file is not read a second time. It is
            // compared with the notice's hash after trimming spaces.
            shaReal = Convert.ToHexString(sha.GetHashAndReset());
        }

        // A download that was cut short produces a different hash and fails here, before anything
        // is extracted.
        if (!string.Equals(shaReal, aviso.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El archivo que se bajó no es el correcto (puede haberse cortado la descarga). Probá de nuevo.");

        progreso.Report(("Preparando La Versión Nueva…", 0.85));
        string carpeta = Path.Combine(raiz, "nuevo");
        // Extraction overwrites existing files, so anything left in "nuevo" from an earlier
        // attempt is replaced.
        await Task.Run(() => ZipFile.ExtractToDirectory(zip, carpeta, true), cancelar);
        // The script needs both files, so an incomplete package is rejected before the script is
        // launched.
        if (!File.Exists(Path.Combine(carpeta, "PuntoDeVenta.exe")) || !File.Exists(Path.Combine(carpeta, "PuntoDeVenta.dll")))
            throw new InvalidDataException("La actualización viene incompleta.");
        try { File.Delete(zip); } catch { }
        progreso.Report(("Lista", 1));
        return carpeta;
    }

    /// <summary>Aplica la versión preparada: lanza el guion sobre esta copia, sin forzar.</summary>
    public static void Aplicar(string nuevo, int version)
    {
        // The current process id is passed so the script waits for this copy to close before
        // replacing files.
        LanzarGuion(nuevo, Environment.ProcessId, false);
    }

    /// <summary>
    /// Arranca el guion que espera que se cierre esta copia, reemplaza los archivos y vuelve a abrir el
    /// programa (o vuelve a lo anterior si no anda). En actualizar.log de la carpeta de trabajo queda cada
    /// paso. Con forzar se copian también los archivos que parecen iguales.
    /// </summary>
    public static void LanzarGuion(string nuevo, int procId, bool forzar)
    {
        string carpeta = Path.GetDirectoryName(nuevo)!;
        string destino = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string guion = Path.Combine(carpeta, "aplicar.ps1");
        // The script is written with a UTF-8 BOM so Windows PowerShell reads accented characters
        // correctly.
        File.WriteAllText(guion, Guion, new System.Text.UTF8Encoding(true));

        var info = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // ArgumentList quotes each path separately, so folders with spaces reach the script
        // unchanged. Bypass lets the script run under a restrictive execution policy.
        info.ArgumentList.Add("-NoProfile");
        info.ArgumentList.Add("-ExecutionPolicy");
        info.ArgumentList.Add("Bypass");
        info.ArgumentList.Add("-File");
        info.ArgumentList.Add(guion);
        info.ArgumentList.Add("-ProcId");
        info.ArgumentList.Add(procId.ToString());
        info.ArgumentList.Add("-Nuevo");
        info.ArgumentList.Add(nuevo);
        info.ArgumentList.Add("-Destino");
        info.ArgumentList.Add(destino);
        info.ArgumentList.Add("-Anterior");
        // The backup and the log sit next to "nuevo" in the working folder, outside the install
        // folder, so the backup copy does not include itself.
        info.ArgumentList.Add(Path.Combine(carpeta, "anterior"));
        info.ArgumentList.Add("-Log");
        info.ArgumentList.Add(Path.Combine(carpeta, "actualizar.log"));
        if (forzar) info.ArgumentList.Add("-Forzar");
        Process.Start(info);
    }

    /// <summary>
    /// Motivo de la última actualización por partes que no anduvo (vacío si anduvo o si no se intentó).
    /// </summary>
    public static string UltimoFalloPorPartes { get; private set; } = "";

    /// <summary>
    /// A single shared client is used, and the long timeout lets a full package download over slow
    /// links.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The script waits up to 180 s for this process to exit, then kills it, so files held open by
    /// the program are released first. Every running process whose path is under the program folder
    /// is also stopped. It backs up the whole folder with robocopy, and if robocopy returns 8 or
    /// more it starts the stopped service again, reopens the old program and exits without changing
    /// anything. Files that differ and are still locked get renamed to *.viejo-HHmmss, and those
    /// names are deleted at the start of the next run. config.json and the firebird folder are never
    /// copied over. After the new program starts, the script waits 15 s, and if the program has
    /// already exited it restores the backup.
    /// </summary>
    private const string Guion = """
        param([int]$ProcId, [string]$Nuevo, [string]$Destino, [string]$Anterior, [string]$Log, [switch]$Forzar)
        $ErrorActionPreference = 'Continue'
        function Abrir($ruta, $carpeta) { $i = New-Object System.Diagnostics.ProcessStartInfo; $i.FileName = $ruta; $i.WorkingDirectory = $carpeta; $i.UseShellExecute = $true; return [System.Diagnostics.Process]::Start($i) }
        function Anotar($t) { try { Add-Content -Path $Log -Value ('{0:yyyy-MM-dd HH:mm:ss}  {1}' -f (Get-Date), $t) } catch {} }
        Anotar ('Empieza. Esperando que se cierre el programa (' + $ProcId + ')')
        if ($ProcId -gt 0) { try { Wait-Process -Id $ProcId -Timeout 180 -ErrorAction Stop } catch {} }
        if ($ProcId -gt 0 -and (Get-Process -Id $ProcId -ErrorAction SilentlyContinue)) { Anotar 'No se cerro solo: se fuerza'; Stop-Process -Id $ProcId -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2 }
        # el ayudante del soporte (MELVOTIX Soporte) usa los mismos archivos: se cierra para poder cambiarlos (el programa nuevo lo vuelve a abrir)
        $ayudante = Get-Process -Name 'MELVOTIX Soporte' -ErrorAction SilentlyContinue | Where-Object { $_.Path -like ($Destino + '\*') }
        if ($ayudante) { Anotar 'Se cierra el ayudante MELVOTIX Soporte'; $ayudante | Stop-Process -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 1 }
        # (11/11/2026) Sin administrador esta actualizacion no puede cerrar la copia SYSTEM de MELVOTIX Soporte (control remoto con privilegios): se lo pide al servicio
        # MELVOTIX Soporte Admin (que es SYSTEM) por su pipe. Despues no hace falta volver a prenderla: el servicio la abre solo cuando hay una sesion de soporte.
        $sad = Join-Path ${env:ProgramFiles(x86)} 'GalneRex\MELVOTIX Soporte Admin.exe'
        if (Test-Path -LiteralPath $sad) {
          try {
            $jf = Join-Path ([System.IO.Path]::GetDirectoryName($Log)) 'cerrar-control.json'
            Set-Content -LiteralPath $jf -Value '{"op":"cerrar_control"}' -Encoding ASCII
            $o = (& $sad --pedir ('@' + $jf) 2>&1 | Out-String).Trim()
            Anotar ('Servicio, cerrar control con privilegios: ' + $o.Substring(0, [Math]::Min(300, $o.Length)))
          } catch { Anotar ('No se pudo hablar con el servicio: ' + $_.Exception.Message) }
        }
        # (7/11/2026, version 30) la copia de MELVOTIX Soporte que corre como SYSTEM (la abre el servicio MELVOTIX Soporte Admin) tambien tiene tomados archivos
        # del programa y hacia volver atras la actualizacion. Con administrador: se frena el servicio y se cierra todo lo que corra desde la carpeta.
        # Sin administrador no se puede cerrar: los archivos tomados se renombran (Windows deja renombrar un .dll cargado) y se pone lo nuevo.
        $esAdmin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
        $servicioAndaba = $false
        if ($esAdmin) {
          $sv = Get-Service -Name 'VFSoporteAdmin' -ErrorAction SilentlyContinue
          if ($sv -and $sv.Status -ne 'Stopped') { $servicioAndaba = $true; try { Stop-Service -Name 'VFSoporteAdmin' -Force -ErrorAction Stop; Anotar 'Servicio MELVOTIX Soporte Admin frenado' } catch { Anotar ('No se pudo frenar el servicio: ' + $_.Exception.Message) } }
        }
        foreach ($pr in @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Id -ne $PID -and $_.Path -and $_.Path -like ($Destino + '\*') })) {
          Anotar ('Se cierra ' + $pr.ProcessName + ' (' + $pr.Id + ')'); try { $pr | Stop-Process -Force -ErrorAction Stop } catch { if ($esAdmin) { & taskkill.exe /F /PID $pr.Id | Out-Null } }
        }
        if ($esAdmin) { foreach ($pr in @(Get-Process -Name 'MELVOTIX Soporte' -ErrorAction SilentlyContinue)) { & taskkill.exe /F /PID $pr.Id 2>$null | Out-Null } }
        Start-Sleep -Seconds 1
        Get-ChildItem -Path $Destino -Filter '*.viejo-*' -Recurse -File -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue
        $exe = Join-Path $Destino 'PuntoDeVenta.exe'
        if (Test-Path $Anterior) { Remove-Item $Anterior -Recurse -Force -ErrorAction SilentlyContinue }
        robocopy $Destino $Anterior /E /R:2 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null
        if ($LASTEXITCODE -ge 8) {
          Anotar ('No se pudo guardar la copia de lo que habia (robocopy ' + $LASTEXITCODE + '). No se cambia nada.')
          if ($servicioAndaba) { Start-Service -Name 'VFSoporteAdmin' -ErrorAction SilentlyContinue }
          [void](Abrir $exe $Destino)
          exit 1
        }
        Anotar 'Copia de lo anterior guardada'
        # los archivos que cambian y siguen tomados por otro programa: se renombran a un costado (se borran en la proxima actualizacion)
        $marca = Get-Date -Format 'HHmmss'
        foreach ($n in @(Get-ChildItem -Path $Nuevo -Recurse -File -ErrorAction SilentlyContinue)) {
          $rel = $n.FullName.Substring($Nuevo.TrimEnd('\').Length + 1)
          if ($rel -eq 'config.json' -or $rel -like 'firebird\*') { continue }
          $d = Join-Path $Destino $rel
          if (-not (Test-Path -LiteralPath $d)) { continue }
          $di = Get-Item -LiteralPath $d
          if ($di.Length -eq $n.Length -and $di.LastWriteTime -eq $n.LastWriteTime) { continue }
          try { $fs = [System.IO.File]::Open($d, 'Open', 'ReadWrite', 'None'); $fs.Close() }
          catch { try { Rename-Item -LiteralPath $d -NewName ($di.Name + '.viejo-' + $marca) -ErrorAction Stop; Anotar ('En uso, renombrado: ' + $rel) } catch { Anotar ('En uso y no se pudo renombrar: ' + $rel) } }
        }
        $extra = @(); if ($Forzar) { $extra = @('/IS', '/IT'); Anotar 'Reinstalacion forzada: se copian tambien los archivos que parecen iguales' }
        robocopy $Nuevo $Destino /E /XF config.json /XD firebird @extra /R:5 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null
        $rc = $LASTEXITCODE
        $volver = $false
        if ($rc -ge 8) { Anotar ('Fallo la copia de lo nuevo (robocopy ' + $rc + '): se vuelve atras'); $volver = $true } else { Anotar ('Lo nuevo esta copiado (robocopy ' + $rc + ')') }
        if (-not $volver) {
          $p = Abrir $exe $Destino
          Start-Sleep -Seconds 15
          if ($p.HasExited) { Anotar ('El programa nuevo se cerro solo (codigo ' + $p.ExitCode + '): se vuelve atras'); $volver = $true } else { Anotar 'El programa nuevo esta andando' }
        }
        if ($volver) {
          Get-Process PuntoDeVenta -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq $exe } | Stop-Process -Force -ErrorAction SilentlyContinue
          Start-Sleep -Seconds 1
          robocopy $Anterior $Destino /E /R:5 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null
          Anotar ('Vuelto a la version anterior (robocopy ' + $LASTEXITCODE + ')')
          if ($servicioAndaba) { Start-Service -Name 'VFSoporteAdmin' -ErrorAction SilentlyContinue }
          [void](Abrir $exe $Destino)
          # (11/11/2026) el ayudante tambien vuelve (es el que le cuenta a Claude, por la nube, como termino la actualizacion que mando)
          $vfs0 = Join-Path $Destino 'MELVOTIX Soporte.exe'
          Start-Sleep -Seconds 3
          if ((Test-Path $vfs0) -and -not (Get-Process -Name 'MELVOTIX Soporte' -ErrorAction SilentlyContinue | Where-Object { $_.Path -like ($Destino + '\*') })) {
            try { [void](Abrir $vfs0 $Destino); Anotar 'MELVOTIX Soporte reabierto (despues de volver atras)' } catch { Anotar ('No se pudo reabrir MELVOTIX Soporte: ' + $_.Exception.Message) }
          }
        } else {
          Remove-Item $Anterior -Recurse -Force -ErrorAction SilentlyContinue
          Remove-Item $Nuevo -Recurse -Force -ErrorAction SilentlyContinue
          Anotar 'Listo'
          # el servicio MELVOTIX Soporte Admin (limpieza a distancia sin cartel): solo si esta actualizacion corre con administrador (casi nunca:
          # en las demas compus lo pide el programa una sola vez). Lo instala o lo pone al dia con el .exe nuevo.
          $admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
          $sa = Join-Path $Destino 'MELVOTIX Soporte Admin.exe'
          $permiso = Join-Path $Destino 'soporte-aceptado.txt'
          if ($admin -and (Test-Path $sa) -and (Test-Path $permiso)) {
            $q = Start-Process -FilePath $sa -ArgumentList ('--instalar "' + $Destino + '"') -WindowStyle Hidden -Wait -PassThru
            Anotar ('MELVOTIX Soporte Admin instalado/actualizado (codigo ' + $q.ExitCode + ')')
          }
          if ($servicioAndaba) { Start-Service -Name 'VFSoporteAdmin' -ErrorAction SilentlyContinue }
          # el ayudante MELVOTIX Soporte (atiende el soporte con el programa cerrado) se cerro arriba para poder cambiar sus archivos:
          # si el cliente acepto el soporte, se vuelve a abrir ya mismo, sin esperar a que el cliente abra GalneRex otra vez.
          $vfs = Join-Path $Destino 'MELVOTIX Soporte.exe'
          if ((Test-Path $vfs) -and -not (Get-Process -Name 'MELVOTIX Soporte' -ErrorAction SilentlyContinue | Where-Object { $_.Path -like ($Destino + '\*') })) {
            try { [void](Abrir $vfs $Destino); Anotar 'MELVOTIX Soporte reabierto' } catch { Anotar ('No se pudo reabrir MELVOTIX Soporte: ' + $_.Exception.Message) }
          }
        }

        """;
}

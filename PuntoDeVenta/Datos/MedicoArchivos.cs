/*
 * Moves files between this machine and remote support storage, in two directions. Traer copies
 * either the application's own database or a validated local file into a fresh temporary folder
 * and zips it. It then hashes the zip, asks the worker for a signed upload address, PUTs the zip
 * there and returns a JSON summary. Llevar downloads from a validated https address into a hidden
 * temporary file beside the destination, checks its SHA-256 and only then moves it into place.
 * Both re-read the session permission at each stage and through a 400 ms timer that cancels the
 * shared token; size caps are enforced as bytes flow, and paths pass through RutaLocal or
 * DestinoSeguro.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PuntoDeVenta.Datos;

/// <summary>
/// Puente de archivos del Médico de Soporte. La ruta la decide el servidor y entra validada. Copia transmite a un
/// archivo temporal nuevo que luego se comprime; el tope de los 300 MB se comprueba mientras se copia, no después.
/// Toda lectura y escritura revisa que el permiso siga vivo; un vigilante corta la copia si el cliente cierra el
/// programa o si pasa mucho tiempo.
/// </summary>
public static class MedicoArchivos
{
    /// <summary>
    /// 300 MiB, that is 314,572,800 bytes; it bounds the raw copy, the zip entry and the download
    /// alike.
    /// </summary>
    internal const long Tope = 300L * 1024 * 1024;
    /// <summary>
    /// 315,621,376 bytes: an entry that does not compress can still pass once zip headers add a
    /// little to the file.
    /// </summary>
    internal const long TopeZip = Tope + 1024 * 1024; // la copia puede no achicarse; se admite el desbordamiento fino
    /// <summary>
    /// Redirects are not followed, so a checked address cannot be bounced to another host; the
    /// 30-minute timeout matches the cancellation source in VigilarPermiso.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Blocks on the async version, wiring in the live session permission, the shared client, the
    /// worker base address, the device code and the real database copier.
    /// </summary>
    public static string Traer(string dato) => TraerAsync(dato, () => SoporteSesion.Permiso, Http, RespaldoCompu.Worker,
        ControlRemoto.CodigoEquipo(), CopiarBase).GetAwaiter().GetResult();

    /// <summary>
    /// Same blocking pattern as Traer, without the upload-only dependencies.
    /// </summary>
    public static string Llevar(string dato) => LlevarAsync(dato, () => SoporteSesion.Permiso, Http).GetAwaiter().GetResult();

    /// <summary>
    /// The Func is evaluated on every call, so a permission withdrawn mid-operation is noticed at
    /// the next check.
    /// </summary>
    static void ExigirPermiso(Func<bool> permiso)
    {
        if (!permiso())
            throw new UnauthorizedAccessException("El cliente no aceptó el soporte o ya terminó la sesión");
    }

    /// <summary>
    /// Checks once, then returns a source that cancels itself after 30 minutes, plus a timer that
    /// polls permission every 400 ms and cancels when it turns false. The caller owns both and must
    /// dispose them.
    /// </summary>
    static CancellationTokenSource VigilarPermiso(Func<bool> permiso, out Timer vigilancia)
    {
        ExigirPermiso(permiso);
        var corte = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        vigilancia = new Timer(_ =>
        {
            // The timer callback can still fire after the source has been disposed at the end of
            // the caller's scope; swallowing that exception keeps the race off the thread pool.
            try
            {
                if (!permiso())
                    corte.Cancel();
            }
            catch (ObjectDisposedException) { }
        }, null, 400, 400);
        return corte;
    }

    // Versión comprobable: la copia de la base se inyecta para no necesitar Firebird ni la ruta real en las pruebas.
    internal static async Task<string> TraerAsync(string dato, Func<bool> permiso, HttpClient http, string worker,
        string equipo, Action<string> copiarBase)
    {
        ExigirPermiso(permiso);
        using var pedido = JsonDocument.Parse(dato);
        var p = pedido.RootElement;
        var que = Texto(p, "que");
        // Any other value, including a differing case, is refused before any file is touched.
        if (que is not ("base" or "base_otro_sistema" or "ruta")) throw new InvalidDataException("Elegí base, base_otro_sistema o ruta");

        // Sin la orden y su firma no hay permiso de archivos aunque el cliente dijera que sí.
        var orden = p.GetProperty("_soporte_orden").GetInt64();
        var token = Texto(p, "_soporte_token");
        // GetInt64 has already thrown if the order is absent or not a number; the token must be
        // exactly 64 lowercase hex characters.
        if (orden <= 0 || !Regex.IsMatch(token, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Falta la autorización de archivos de esta orden (medico-archivos.sql)");
        // A random GUID keeps repeated requests for the same order from sharing a key, e.g.
        // soporte/42-<32 hex>.zip.
        var clave = "soporte/" + orden + "-" + Guid.NewGuid().ToString("N") + ".zip";

        // A private folder per call; the copy and the zip live only here and are removed together
        // in the finally block.
        var carpeta = Path.Combine(Path.GetTempPath(), "VF-Soporte-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        // The timer is disposed when the try/finally ends, before the cancellation source it
        // cancels.
        using var corte = VigilarPermiso(permiso, out var vigilancia);
        using (vigilancia)
        try
        {
            var copia = Path.Combine(carpeta, "copia");
            var aviso = ""; var nombre = "";
            // The injected copier fills copia; the entry name is fixed rather than taken from the
            // source path.
            if (que == "base")
            {
                copiarBase(copia);
                nombre = "VentaFacil.fdb";
            }
            else
            {
                // Only the path given in the request is read, after RutaLocal has normalised it
                // and rejected links; the zip entry takes its file name.
                var ruta = RutaLocal(Texto(p, "ruta"));
                nombre = Path.GetFileName(ruta);
                // Extension comparison is case-insensitive, so .FDB passes.
                if (que == "base_otro_sistema" && Array.IndexOf([".fdb", ".gdb"], Path.GetExtension(ruta).ToLowerInvariant()) < 0)
                    throw new InvalidDataException("La base del otro sistema debe ser .fdb o .gdb");
                // El sistema del cliente suele tenerla abierta; la lectura compartida la copia igual.
                using (var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                    que == "base_otro_sistema" ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read))
                {
                    // Rejects early by length; the copy below is still bounded because a shared
                    // file can grow while being read.
                    if (origen.Length > Tope) throw new InvalidDataException("El archivo supera los 300 MB");
                    // CreateNew throws if copia already exists, so nothing is overwritten.
                    using var destino = new FileStream(copia, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await CopiarAcotado(origen, destino, Tope, corte.Token).ConfigureAwait(false);
                    if (que == "base_otro_sistema")
                        aviso = "Copia del archivo: si el otro sistema estaba abierto, puede haber cambiado durante la lectura. Para una copia estable, cerralo y repetí.";
                }
            }
            // Rechecked after the copy; for the base path this is the only size check outside
            // EscrituraAcotada.
            ExigirPermiso(permiso);
            if (new FileInfo(copia).Length > Tope) throw new InvalidDataException("La copia supera los 300 MB");

            var zip = Path.Combine(carpeta, "archivo.zip");
            // One-entry archive; copying into the entry is bounded again by Tope.
            using (var archivo = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                var entrada = archivo.CreateEntry(nombre, CompressionLevel.Optimal);
                using var salida = entrada.Open();
                using var origen = File.OpenRead(copia);
                await CopiarAcotado(origen, salida, Tope, corte.Token).ConfigureAwait(false);
            }
            var tamano = new FileInfo(zip).Length;
            // Compared with TopeZip, not Tope, because a stored entry grows slightly inside the
            // archive.
            if (tamano > TopeZip) throw new InvalidDataException("El comprimido supera el límite de soporte");
            string sha256;
            using (var comprimido = File.OpenRead(zip))
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(comprimido, corte.Token).ConfigureAwait(false));
            // The worker receives exactly one key and the exact byte count; its reply must carry a
            // "urls" object keyed by that same clave.
            var firma = JsonSerializer.Serialize(new { equipo, orden, token, claves = new[] { clave }, bytes = tamano });
            using var respuesta = await http.PostAsync(worker + "/soporte/subir", new StringContent(firma,
                System.Text.Encoding.UTF8, "application/json"), corte.Token).ConfigureAwait(false);
            if (!respuesta.IsSuccessStatusCode)
                throw new IOException("El portero de soporte rechazó la subida (" + (int)respuesta.StatusCode + "). Revisá permiso, SQL y Worker.");
            var autorizacion = await respuesta.Content.ReadAsStringAsync(corte.Token).ConfigureAwait(false);
            string url;
            using (var firmas = JsonDocument.Parse(autorizacion))
            {
                // GetProperty throws if the worker returned no address for clave; the address is
                // validated before any upload because redirects are disabled.
                url = firmas.RootElement.GetProperty("urls").GetProperty(clave).GetString()!;
                ValidarUrlR2(url);
                ExigirPermiso(permiso);
                using var flujo = File.OpenRead(zip);
                using var cuerpo = new StreamContent(flujo);
                // The length is set explicitly so the PUT sends exactly the byte count declared to
                // the worker.
                cuerpo.Headers.ContentLength = tamano;
                using var respuestaR2 = await http.PutAsync(url, cuerpo, corte.Token).ConfigureAwait(false);
                if (!respuestaR2.IsSuccessStatusCode)
                    throw new IOException("R2 rechazó el archivo (" + (int)respuestaR2.StatusCode + ")");
            }
            // Last check so a session closed during the upload does not report success.
            ExigirPermiso(permiso);
            return JsonSerializer.Serialize(new { equipo, clave, sha256, bytes = tamano, nombre, que, aviso });
        }
        finally
        {
            // Runs on success and failure alike, removing the copy and the zip.
            Directory.Delete(carpeta, true);
        }
    }

    // El Médico solo baja desde una URL https validada y verifica la huella SHA-256 que trae el pedido.
    internal static async Task<string> LlevarAsync(string dato, Func<bool> permiso, HttpClient http)
    {
        ExigirPermiso(permiso);
        using var comando = JsonDocument.Parse(dato);
        var puerta = comando.RootElement;
        var url = Texto(puerta, "url");
        // Checked before anything else is read from the request.
        ValidarUrlDescarga(url);
        var sha = Texto(puerta, "sha256");
        // Either case is accepted; the later comparison ignores case too.
        if (!Regex.IsMatch(sha, "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("Falta la huella SHA-256 de 64 caracteres");
        var destino = DestinoSeguro(Texto(puerta, "destino"));
        // Existing files and folders are never replaced.
        if (File.Exists(destino) || Directory.Exists(destino)) throw new IOException("Ya existe el destino: elegí otro nombre");
        var carpeta = Path.GetDirectoryName(destino)!;
        // The destination folder is not created here.
        if (!Directory.Exists(carpeta)) throw new DirectoryNotFoundException("La carpeta de destino debe existir");
        // The temporary file sits in the destination folder, so the final File.Move is a rename on
        // the same volume; the leading dot and GUID keep it from clashing.
        var temporal = Path.Combine(carpeta, ".vf-soporte-" + Guid.NewGuid().ToString("N") + ".tmp");
        using var corte = VigilarPermiso(permiso, out var vigilancia);
        using (vigilancia)
        try
        {
            string calculado;
            // ResponseHeadersRead streams the body instead of buffering it; Content-Length may be
            // absent, so CopiarAcotado still enforces the cap.
            using (var entrega = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, corte.Token).ConfigureAwait(false))
            {
                if (!entrega.IsSuccessStatusCode) throw new IOException("No se pudo bajar el archivo (" + (int)entrega.StatusCode + ")");
                if (entrega.Content.Headers.ContentLength is { } largo && largo > Tope) throw new InvalidDataException("El archivo supera los 300 MB");
                using (var entrada = await entrega.Content.ReadAsStreamAsync(corte.Token).ConfigureAwait(false))
                using (var salida = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await CopiarAcotado(entrada, salida, Tope, corte.Token).ConfigureAwait(false);
                // The hash is taken from what actually reached disk, not from the network stream.
                using (var bajado = File.OpenRead(temporal))
                    calculado = Convert.ToHexString(await SHA256.HashDataAsync(bajado, corte.Token).ConfigureAwait(false));
                if (!calculado.Equals(sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La huella SHA-256 no coincide: se descartó el archivo");
            }
            ExigirPermiso(permiso);
            // Run again just before the move so a link or redirected folder created during the
            // download is caught.
            DestinoSeguro(destino);
            // overwrite false makes the move throw if the destination appeared meanwhile.
            File.Move(temporal, destino, false);
            return JsonSerializer.Serialize(new { destino, sha256 = calculado, bytes = new FileInfo(destino).Length });
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only cleans up
            // failures.
            if (File.Exists(temporal)) File.Delete(temporal);
        }
    }

    /// <summary>
    /// Counts before writing, so at most tope bytes ever reach destino; with tope 300 MiB, a read
    /// that lifts the total to 300 MiB + 1 throws before that chunk is written.
    /// </summary>
    internal static async Task CopiarAcotado(Stream origen, Stream destino, long tope, CancellationToken corte)
    {
        var buffer = new byte[128 * 1024];
        long total = 0;
        for (; ; )
        {
            var lectura = await origen.ReadAsync(buffer, corte).ConfigureAwait(false);
            // A zero-length read means end of stream.
            if (lectura == 0) break;
            total += lectura;
            if (total > tope) throw new InvalidDataException("El archivo supera el tamaño permitido");
            await destino.WriteAsync(buffer.AsMemory(0, lectura), corte).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only string values count; a missing key or a number throws "Falta" plus the key name.
    /// </summary>
    static string Texto(JsonElement p, string clave) =>
        p.TryGetProperty(clave, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new InvalidDataException($"Falta {clave}");

    internal static string RutaLocal(string ruta)
    {
        // Requires a drive letter followed by a slash, which excludes relative, UNC and \\?\
        // paths; any later colon blocks alternate streams such as C:\a.txt:x.
        if (!Regex.IsMatch(ruta, @"^[A-Za-z]:[\\/]") || ruta[2..].Contains(':') || ruta.Contains('\0'))
            throw new InvalidDataException("Usá una ruta local completa, sin red, dispositivos ni flujos alternativos");
        // Los segmentos vacíos, relativos o con nombres especiales de Windows no se aceptan.
        foreach (var segmento in ruta[3..].Replace('/', '\\').Split('\\'))
        {
            if (segmento.Length == 0 || segmento is "." or ".." || segmento.EndsWith(' ') || segmento.EndsWith('.') ||
                segmento.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(segmento, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("La ruta tiene un nombre no permitido");
        }
        // GetFullPath normalises slashes before the link check walks the result.
        var completa = Path.GetFullPath(ruta);
        SinEnlaces(completa);
        return completa;
    }

    // Acepta cualquier subcarpeta de `raiz`, pero no el prefijo vecino (`Publico` vs `Publico2`): se recorta la
    // barra al final y se exige un separador entre ambas.
    static bool Dentro(string? ruta, string? raiz) =>
        !string.IsNullOrEmpty(raiz) && ruta!.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(raiz))
            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    internal static string DestinoSeguro(string ruta)
    {
        // RutaLocal runs first, so the checks below compare normalised paths.
        var completa = RutaLocal(ruta);
        string[] destinos = [Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppContext.BaseDirectory];
        // The destination must lie strictly inside one root; the root itself fails because Dentro
        // needs a separator after it.
        if (!destinos.Any(r => Dentro(completa, r)))
            throw new UnauthorizedAccessException("Destino permitido: Escritorio, Documentos o carpeta de Venta Fácil");
        // The application folder could sit under one of these, so they are excluded even after a
        // root matched.
        foreach (var protegido in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
        {
            if (Dentro(completa, protegido)) throw new UnauthorizedAccessException("No se permiten carpetas del sistema");
        }
        return completa;
    }

    static void SinEnlaces(string ruta)
    {
        // Walks from the full path up to the drive root, since GetDirectoryName returns null at
        // the root; C:\A\B\f.zip checks f.zip, B, A and C:\.
        for (var actual = ruta; !string.IsNullOrEmpty(actual); actual = Path.GetDirectoryName(actual))
        {
            try
            {
                if ((File.GetAttributes(actual) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("No se permiten enlaces ni carpetas redirigidas");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    internal static void ValidarUrlR2(string? url)
    {
        // Requires https on port 443, no user info, no fragment and a host of 32 lowercase hex
        // characters under the R2 storage domain.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Port != 443 ||
            uri.UserInfo != "" || uri.Fragment != "" || !Regex.IsMatch(uri.Host, @"^[a-f0-9]{32}\.r2\.cloudflarestorage\.com$"))
            throw new InvalidDataException("Dirección firmada de R2 no válida");
    }

    internal static void ValidarUrlDescarga(string? url)
    {
        // The fixed download host is accepted directly; anything else must pass the R2 rule or
        // throw its exception.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Port == 443 &&
            uri.Host.Equals("descargas.tienda-remota.example", StringComparison.OrdinalIgnoreCase) && uri.UserInfo == "" && uri.Fragment == "") return;
        ValidarUrlR2(url);
    }

    static void CopiarBase(string destino)
    {
        // A null location becomes FileNotFoundException.
        var ruta = RespaldoCompu.RutaDeLaBase() ?? throw new FileNotFoundException("No encontré la base de Venta Fácil");
        CopiarBaseCerrada(ruta, destino, () => SoporteSesion.Permiso);
    }

    // Destino NUEVO (creado en modo CreateNew), de modo que nada hace falta borrarle: se está dentro de nuestra
    // carpeta temporal.
    internal static void CopiarBaseCerrada(string ruta, string destino, Func<bool> permiso)
    {
        // FileShare.None makes the open fail while any other process holds the database; that
        // IOException is rewrapped with a hint.
        try
        {
            using var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.None);
            using var salida = new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            if (origen.Length > Tope) throw new InvalidDataException("La base supera los 300 MB");
            // El tope y el permiso se revisan a medida que se copia la base.
            using var acotada = new EscrituraAcotada(salida, permiso);
            // CopyTo goes through EscrituraAcotada, which checks the cap and the permission on
            // every chunk.
            origen.CopyTo(acotada);
        }
        catch (IOException err)
        {
            throw new IOException("No se pudo tomar una copia exclusiva: abrí Venta Fácil y pedí la base desde el programa", err);
        }
    }

    /// <summary>
    /// Write-only pass-through that counts bytes; Length and Position report that count.
    /// </summary>
    sealed class EscrituraAcotada(Stream salida, Func<bool> permiso) : Stream
    {
        long _total;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _total;
        public override long Position { get => _total; set => throw new NotSupportedException(); }
        public override void Flush() => salida.Flush();
        public override void Write(byte[] buffer, int offset, int count)
        {
            // This synchronous path has no cancellation token, so permission is polled on each
            // write instead.
            MedicoArchivos.ExigirPermiso(permiso);
            // Comparing count with the remaining room avoids adding first; with _total at Tope -
            // 10 and count 20 it throws before writing.
            if (count > MedicoArchivos.Tope - _total) throw new InvalidDataException("La base supera los 300 MB");
            salida.Write(buffer, offset, count);
            _total += count;
        }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
    }
}

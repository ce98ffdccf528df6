using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PuntoDeVenta.Datos;

/// <summary>
/// La copia diaria en la nube de esta compu: da de alta su llave en la central,
/// sube la base y la configuración con las direcciones que da el portero, guarda
/// un resumen del estado y lo informa, y anota los mandos que devuelve la nube.
/// </summary>
public static class RespaldoCompu
{
    public const string ClaveBase = "pc/base.zip";
    public const string ClaveConfig = "pc/config.zip";

    /// <summary>La central de los respaldos.</summary>
    public static string NubeUrl = "";
    public static string NubeClave = "";
    /// <summary>
    /// The 30-minute timeout applies to every call on this client, including each upload attempt in
    /// Poner.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private static readonly HttpClient HttpLargo = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>El portero de los respaldos. Se puede cambiar con la variable
    /// VF_RESPALDO_WORKER.</summary>
    public static string Worker
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("VF_RESPALDO_WORKER");
            return !string.IsNullOrEmpty(env) ? env.TrimEnd('/')
                : "https://respaldo.example";
        }
    }

    /// <summary>Dónde vive todo lo del respaldo de la compu (la llave, la última
    /// subida, el resumen y los mandos). Se puede cambiar con VF_RESPALDO_DATOS.</summary>
    public static string Carpeta
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("VF_RESPALDO_DATOS");
            return !string.IsNullOrEmpty(env) ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Venta Facil");
        }
    }
    private static string ArchivoLlave => Path.Combine(Carpeta, "respaldo-pc.llave");
    private static string ArchivoUltima => Path.Combine(Carpeta, "respaldo-pc-ultima.txt");

    /// <summary>Llamada a una función (RPC) de la central con la clave pública.
    /// Devuelve el texto de la respuesta; si la central contesta con error, corta.</summary>
    public static async Task<string> Rpc(string funcion, string cuerpo)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, NubeUrl + "/rest/v1/rpc/" + funcion)
            { Content = new StringContent(cuerpo, Encoding.UTF8, "application/json") };
        req.Headers.Add("apikey", NubeClave);
        req.Headers.Add("Authorization", "Bearer " + NubeClave);
        using var r = await Http.SendAsync(req);
        var contenido = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException(funcion + " contestó " + (int)r.StatusCode + ": " + (contenido.Length > 200 ? contenido[..200] : contenido));
        return contenido;
    }

    /// <summary>Pide a la central el control de caja de este equipo. Devuelve el texto
    /// que contesta, o null si todavía no hay nada.</summary>
    public static async Task<string?> PedirSala(string equipo)
    {
        var llave = await Llave(equipo);
        var resultado = (await Rpc("medico_control_caja", "{\"p_equipo\":" + JsonSerializer.Serialize(equipo) + ",\"p_llave\":" + JsonSerializer.Serialize(llave) + "}")).Trim();
        // The answer is a JSON string literal, so it is deserialized rather than returned as is. A
        // "null" reply, or any reply shorter than 66 characters, is treated as having nothing yet.
        return resultado != "null" && resultado.Length >= 66 ? JsonSerializer.Deserialize<string>(resultado) : null;
    }

    /// <summary>La llave de acceso de esta compu. Se crea una vez y queda guardada en
    /// la carpeta del respaldo; en cada arranque se da de alta en la central. Si la
    /// central la rechaza, no se vuelve a intentar durante una hora.</summary>
    public static async Task<string> Llave(string equipo)
    {
        // Once the central has accepted a key, it is cached for the life of the process and not
        // registered again. Only a 403 from the gatekeeper in DireccionesSubida clears it.
        if (_llaveOk != null) return _llaveOk;
        // After a rejection, every call fails fast until the hour passes, so a loop of callers
        // does not keep hitting the central. The hour is measured in local time.
        if (DateTime.Now < _rechazadaHasta)
            throw new OperationCanceledException("La nube rechazó la llave hace poco: se reintenta más tarde.");
        string? llave = null;
        // A read failure counts as having no key, so a new key is generated and it overwrites the
        // stored one.
        try { if (File.Exists(ArchivoLlave)) llave = File.ReadAllText(ArchivoLlave).Trim(); } catch { }
        if (llave is null || llave.Length < 32)
        {
            // 24 random bytes give 48 lowercase hex characters, which passes the length check of
            // at least 32 on the next start.
            llave = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(ArchivoLlave, llave);
        }
        // Only the exact JSON reply true counts as accepted. Any other reply, including false or
        // null, starts the one-hour block.
        if ((await Rpc("respaldo_alta", "{\"p_equipo\":" + JsonSerializer.Serialize(equipo) + ",\"p_llave\":" + JsonSerializer.Serialize(llave) + "}")).Trim() != "true")
        {
            _rechazadaHasta = DateTime.Now.AddHours(1);
            throw new InvalidOperationException("La nube no aceptó la llave de esta compu (¿sin permiso de soporte, o hay que «Reiniciar Llave» desde el Activador?)");
        }
        _llaveOk = llave;
        return llave;
    }

    public static bool HoyYaEsta()
    {
        // The comparison uses the local date, so a backup made just before midnight does not count
        // for the next day.
        try { return File.Exists(ArchivoUltima) && File.ReadAllText(ArchivoUltima).Trim() == DateTime.Today.ToString("yyyy-MM-dd"); }
        catch { return false; }
    }

    /// <summary>Marca de que esta compu tiene contratada la copia diaria en la nube.</summary>
    public static bool Contratado
        => File.Exists(Path.Combine(AppContext.BaseDirectory, "respaldo-contratado.txt"));

    /// <summary>Pone o quita la marca según el pago. Una marca puesta a mano
    /// («MANUAL») no se quita desde acá.</summary>
    public static void SincronizarContrato(bool tieneNubePaga)
    {
        var marca = Path.Combine(AppContext.BaseDirectory, "respaldo-contratado.txt");
        var manual = File.Exists(marca) && File.ReadAllText(marca).StartsWith("MANUAL", StringComparison.Ordinal);
        // The file is written only when it is missing, so an existing MANUAL mark is never
        // replaced by a NUBE one.
        if (tieneNubePaga) { if (!File.Exists(marca)) File.WriteAllText(marca, "NUBE " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")); }
        else if (File.Exists(marca) && !manual) File.Delete(marca);
    }

    public static string PonerContratado(bool activar)
    {
        var marca = Path.Combine(AppContext.BaseDirectory, "respaldo-contratado.txt");
        if (activar) { File.WriteAllText(marca, "MANUAL " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")); return "Listo: Copia diaria en la nube ACTIVADA (empieza hoy)"; }
        if (File.Exists(marca)) File.Delete(marca);
        return "Listo: Copia diaria en la nube QUITADA";
    }

    // Una sola subida a la vez.
    private static readonly SemaphoreSlim DeAUna = new(1, 1);

    /// <summary>Arma la base (con <see cref="ArmarBase"/>), la comprime junto con la
    /// configuración, sube las dos al bucket y lo informa. Si ya hay una subida en
    /// curso, no hace nada.</summary>
    public static async Task<string> Subir(string equipo, string motivo)
    {
        if (!Contratado) return "La copia diaria en la nube no está contratada";
        // A zero timeout means a second caller returns at once instead of waiting. The semaphore
        // is taken before the try, so the finally only releases what was actually acquired.
        if (!await DeAUna.WaitAsync(0)) return "Ya se está subiendo una copia";
        var temporal = Path.Combine(Path.GetTempPath(), "vf-respaldo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporal);
        try
        {
            var llave = await Llave(equipo);
            // Las direcciones de subida salen del portero.
            var direcciones = "{\"equipo\":" + JsonSerializer.Serialize(equipo) + ",\"llave\":" + JsonSerializer.Serialize(llave) + ",\"claves\":[\"pc/base.zip\",\"pc/config.zip\"]}";
            using var pedido = await Http.PostAsync(Worker + "/subir", new StringContent(direcciones, Encoding.UTF8, "application/json"));
            var cuerpo = await pedido.Content.ReadAsStringAsync();
            if (!pedido.IsSuccessStatusCode)
                throw new InvalidOperationException("El portero de los respaldos dijo " + (int)pedido.StatusCode + ": " + cuerpo);
            Dictionary<string, string> urls;
            using (var doc = JsonDocument.Parse(cuerpo)) urls = doc.RootElement.GetProperty("urls").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");

            var (ruta, nombreBase) = ArmarBase();
            var zipBase = Path.Combine(temporal, "base.zip");
            try
            {
                using (var z = ZipFile.Open(zipBase, ZipArchiveMode.Create))
                    using (var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var dentro = z.CreateEntry(nombreBase, CompressionLevel.Optimal).Open())
                            await origen.CopyToAsync(dentro);
            }
            // Only temporary copies made by ArmarBase are deleted, also when zipping fails. A path to
            // the live base or to an automatic copy never sits under the temp folder, so those stay.
            finally { if (ruta.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) { try { File.Delete(ruta); } catch { } } }

            // La configuración local y el permiso del soporte remoto viajan juntos.
            var zipConfig = Path.Combine(temporal, "config.zip");
            using (var z = ZipFile.Open(zipConfig, ZipArchiveMode.Create))
                foreach (var nombre in new[] { "config.json", "soporte-aceptado.txt" })
                {
                    var archivo = Path.Combine(AppContext.BaseDirectory, nombre);
                    if (File.Exists(archivo))
                        z.CreateEntryFromFile(archivo, nombre, CompressionLevel.Optimal);
                }

            var tamBase = new FileInfo(zipBase).Length;
            var tamConfig = new FileInfo(zipConfig).Length;
            // If the gatekeeper's reply omits one of the two keys, this indexer throws before
            // anything is uploaded.
            await Poner(urls[ClaveBase], zipBase);
            await Poner(urls[ClaveConfig], zipConfig);
            var texto = "Base " + Tamano(tamBase) + " · " + motivo;
            // The summary is saved before Informar runs, because Informar sends the stored summary
            // and must carry the new sizes. Here "n" is the count, "b" the bytes and "f" the Unix
            // time in milliseconds.
            CambiarResumen(r => { r["base"] = new JsonObject { ["n"] = 1, ["b"] = tamBase, ["f"] = DateTimeOffset.Now.ToUnixTimeMilliseconds() }; r["config"] = new JsonObject { ["n"] = 1, ["b"] = tamConfig }; });
            await Informar(equipo, texto, termino: true);
            // The day is marked only after both uploads and the report succeed. A failure while
            // writing the mark is ignored, which leaves HoyYaEsta false and allows another run.
            try { Directory.CreateDirectory(Carpeta); File.WriteAllText(ArchivoUltima, DateTime.Today.ToString("yyyy-MM-dd")); } catch { }
            ControlRemoto.Anotar("SOPORTE", "Copia de la compu subida a la nube: " + texto);
            return "Subida: base " + Tamano(tamBase) + " y configuración";
        }
        finally { DeAUna.Release(); try { Directory.Delete(temporal, true); } catch { } }
    }

    /// <summary>El permiso de este equipo para que soporte toque sus archivos: al
    /// lado del programa.</summary>
    public static string ArchivoPermisoArchivos
        => Path.Combine(AppContext.BaseDirectory, "respaldo-archivos-aceptado.txt");
    public static bool PermisoArchivos()
    {
        try { return ControlRemoto.Permiso() && File.Exists(ArchivoPermisoArchivos) && File.ReadAllText(ArchivoPermisoArchivos).Contains("ACEPTADO"); }
        catch { return false; }
    }

    /// <summary>El resumen del estado del respaldo, que viaja en cada informe.</summary>
    private static string ArchivoResumen => Path.Combine(Carpeta, "respaldo-pc-resumen.json");
    private static readonly object CandadoResumen = new();

    /// <summary>El resumen como está guardado, o uno vacío si no hay o no se puede leer.</summary>
    public static JsonObject Resumen()
    {
        // The lock is reentrant, so CambiarResumen can call Resumen while it already holds this
        // lock.
        lock (CandadoResumen)
        {
            try
            {
                if (File.Exists(ArchivoResumen) && JsonNode.Parse(File.ReadAllText(ArchivoResumen)) is JsonObject resumen)
                    return resumen;
            }
            catch { }
            return new JsonObject();
        }
    }

    /// <summary>Cambia el resumen bajo el candado, le suma el uso del disco del sistema
    /// y la versión de Windows, y lo guarda pasando por un archivo temporal.</summary>
    public static void CambiarResumen(Action<JsonObject> cambio)
    {
        lock (CandadoResumen)
        {
            var resumen = Resumen();
            cambio(resumen);
            try
            {
                var disco = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
                // This is the percent of the system drive in use. For example, 500 GB total with
                // 125 GB free gives 75. Math.Max avoids dividing by zero when the size reads as 0.
                resumen["disco"] = new JsonObject { ["n"] = (long)Math.Round(100d * (disco.TotalSize - disco.TotalFreeSpace) / Math.Max(1L, disco.TotalSize)), ["b"] = disco.TotalSize };
                // A build of 22000 or higher is reported as 11, and anything lower as 10.
                resumen["win"] = new JsonObject { ["n"] = Environment.OSVersion.Version.Build >= 22000 ? 11 : 10, ["b"] = 0 };
            }
            catch { }
            try
            {
                Directory.CreateDirectory(Carpeta);
                // Writing to a .tmp file and then moving it over the original with overwrite means
                // readers see either the old file or the new one, never a half-written file.
                File.WriteAllText(ArchivoResumen + ".tmp", resumen.ToJsonString());
                File.Move(ArchivoResumen + ".tmp", ArchivoResumen, true);
            }
            catch { }
        }
    }

    /// <summary>Informa el estado a la central y devuelve si la central pide forzar
    /// una copia.</summary>
    public static async Task<bool> Informar(string equipo, string texto, bool termino = false, bool empezoForzado = false)
    {
        var llave = await Llave(equipo);
        var estado = new JsonObject { ["pausado"] = false, ["texto"] = texto,
            ["permisos"] = new JsonObject { ["archivos"] = PermisoArchivos() },
            ["resumen"] = Resumen() };
        if (termino) estado["termino"] = true;                                          // solo la corrida del respaldo termina
        if (empezoForzado) estado["empezo_forzado"] = true;
        var respuesta = await Rpc("respaldo_informar", "{\"p_equipo\":" + JsonSerializer.Serialize(equipo) + ",\"p_llave\":" + JsonSerializer.Serialize(llave) + ",\"p_estado\":" + estado.ToJsonString() + "}");
        try
        {
            using var doc = JsonDocument.Parse(respuesta);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("forzar", out var forzar))
                return forzar.ValueKind == JsonValueKind.True;
        }
        catch { }
        return false;
    }

    // Los mandos de la central (respaldo = forzar una copia; pausa = dejar de respaldar).
    private static string ArchivoMandos => Path.Combine(Carpeta, "respaldo-pc-mandos.txt");

    /// <summary>Guarda los mandos que devolvió la central. Si no trae «pausa», queda la
    /// que ya estaba; si nada cambió, no se escribe.</summary>
    public static void AnotarMandos(JsonObject atento)
    {
        try
        {
            // A missing or non-boolean "respaldo" value means no forced backup.
            var forzar = atento["respaldo"] is JsonValue respaldo && respaldo.TryGetValue<bool>(out var valorRespaldo) && valorRespaldo;
            bool? pausa = atento["pausa"] is JsonValue valorPausa && valorPausa.TryGetValue<bool>(out var pausaLeida) ? pausaLeida : null;
            var (forzarAntes, pausadoAntes, _) = LeerMandos();
            // A missing or non-boolean "pausa" value keeps the stored pause state.
            var pausado = pausa ?? pausadoAntes;
            if (forzarAntes == forzar && pausadoAntes == pausado) return;
            Directory.CreateDirectory(Carpeta);
            // The line has the form force|pause|time, with the time in round-trip "O" format so
            // that LeerMandos can parse it back exactly.
            File.WriteAllText(ArchivoMandos, (forzar ? "1" : "0") + "|" + (pausado ? "1" : "0") + "|" + DateTime.Now.ToString("O"));
        }
        catch { }
    }

    /// <summary>Los mandos que quedaron anotados y cuándo se anotaron.</summary>
    public static (bool Forzar, bool Pausado, DateTime Cuando) LeerMandos()
    {
        if (!File.Exists(ArchivoMandos)) return (false, false, DateTime.MinValue);
        try
        {
            var partes = File.ReadAllText(ArchivoMandos).Trim().Split('|');
            // A missing second or third part reads as false or as DateTime.MinValue. A missing
            // file or a read error gives the same defaults.
            return (partes[0] == "1", partes.Length > 1 && partes[1] == "1",
                partes.Length > 2 && DateTime.TryParse(partes[2], null, DateTimeStyles.RoundtripKind, out var cuando) ? cuando : DateTime.MinValue);
        }
        catch { return (false, false, DateTime.MinValue); }
    }

    /// <summary>Pide al portero las direcciones de subida de varias claves, de a 100.</summary>
    public static async Task<Dictionary<string, string>> DireccionesSubida(string equipo, IReadOnlyList<string> claves, CancellationToken corte = default)
    {
        var llave = await Llave(equipo);
        var resultado = new Dictionary<string, string>();
        // Keys are sent in batches of 100, so 250 keys make 3 requests. An empty list makes no
        // request, but the key is still registered first. If a key appears in more than one batch,
        // the later URL wins.
        for (int tanda = 0; tanda < claves.Count; tanda += 100)                         // de a 100
        {
            var cuerpo = "{\"equipo\":" + JsonSerializer.Serialize(equipo) + ",\"llave\":" + JsonSerializer.Serialize(llave)
                       + ",\"claves\":" + JsonSerializer.Serialize(claves.Skip(tanda).Take(100)) + "}";
            using var pedido = await Http.PostAsync(Worker + "/subir", new StringContent(cuerpo, Encoding.UTF8, "application/json"), corte);
            var texto = await pedido.Content.ReadAsStringAsync(corte);
            // A 403 clears the cached key so that the next call registers it again. The request
            // still throws below.
            if (pedido.StatusCode == HttpStatusCode.Forbidden) { _llaveOk = null; }       // el próximo intento vuelve a dar de alta la llave
            if (!pedido.IsSuccessStatusCode)
                throw new InvalidOperationException("El portero de los respaldos dijo " + (int)pedido.StatusCode + ": " + (texto.Length > 150 ? texto[..150] : texto));
            using var doc = JsonDocument.Parse(texto);
            foreach (var par in doc.RootElement.GetProperty("urls").EnumerateObject())
                resultado[par.Name] = par.Value.GetString() ?? "";
        }
        return resultado;
    }

    /// <summary>Sube un contenido al bucket con una dirección firmada, con el tipo dado.</summary>
    public static async Task PonerContenido(string url, HttpContent contenido, string tipo, CancellationToken corte)
    {
        // Non-https URLs are accepted only when the gatekeeper address has been overridden through
        // the environment variable.
        if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://", StringComparison.Ordinal)
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VF_RESPALDO_WORKER")))) throw new InvalidOperationException("Dirección de subida rara");
        contenido.Headers.ContentType = new MediaTypeHeaderValue(tipo);
        // This uses the client with no timeout, so only the token can stop a long upload.
        using var r = await HttpLargo.PutAsync(url, contenido, corte);
        if (!r.IsSuccessStatusCode)
        {
            var cuerpo = await r.Content.ReadAsStringAsync(corte);
            var error = "R2 contestó " + (int)r.StatusCode + " al subir" + CodigoR2(cuerpo);
            throw LlaveDeR2Mal(cuerpo) ? LlaveMal(error) : new InvalidOperationException(error);
        }
    }

    internal static bool LlaveDeR2Mal(string? cuerpo)
        => !string.IsNullOrEmpty(cuerpo)
           && (cuerpo.Contains("Credential access key", StringComparison.OrdinalIgnoreCase)
               || cuerpo.Contains("<Code>InvalidAccessKeyId</Code>")
               || cuerpo.Contains("<Code>SignatureDoesNotMatch</Code>"));

    public static Action<string>? AnotarAfuera;
    public static Func<string, Exception> DeAfuera = mensaje => new InvalidOperationException(mensaje);
    /// <summary>Arma la base a subir: devuelve la ruta del archivo y el nombre con que
    /// entra al zip.</summary>
    public static Func<(string Ruta, string Nombre)> ArmarBase = () => throw new InvalidOperationException("No disponible");
    private static string? _llaveOk;
    private static DateTime _rechazadaHasta = DateTime.MinValue;   // la nube rechazó la llave: no se reintenta antes
    private static Exception LlaveMal(string error)
    {
        // Logging is best effort. A failure inside the callback must not hide the upload error.
        try { AnotarAfuera?.Invoke("La llave de R2 del Worker de respaldos está mal cargada (lo arregla Ramiro en Cloudflare, no el programa): " + error); } catch { }
        return DeAfuera(error);
    }

    // Sube un archivo con la dirección firmada; hasta 3 intentos si se corta o tarda.
    private static async Task Poner(string url, string archivo)
    {
        if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://", StringComparison.Ordinal)
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VF_RESPALDO_WORKER")))) throw new InvalidOperationException("Dirección de subida rara");
        // A success breaks out of the loop. A 403 or a bad R2 key throws at once. Other error
        // statuses, dropped connections and timeouts are retried up to 3 times, waiting 3 s and
        // then 6 s between attempts.
        for (int intento = 1; ; intento++)
        {
            string? error;
            try
            {
                using var flujo = File.OpenRead(archivo);
                // The file is streamed in 256 KiB chunks. Setting the length up front sends a
                // fixed Content-Length instead of chunked encoding.
                using var contenido = new StreamContent(flujo, 262144);
                contenido.Headers.ContentType = new("application/octet-stream");
                contenido.Headers.ContentLength = flujo.Length;
                using var r = await Http.PutAsync(url, contenido);
                if (r.IsSuccessStatusCode) break;
                var cuerpo = await r.Content.ReadAsStringAsync();
                error = "R2 contestó " + (int)r.StatusCode + " al subir" + CodigoR2(cuerpo);
                if (LlaveDeR2Mal(cuerpo)) throw LlaveMal(error);           // no se arregla reintentando
                if (r.StatusCode == HttpStatusCode.Forbidden) throw new InvalidOperationException(error);
            }
            catch (HttpRequestException ex) { error = "Se cortó la subida a R2: " + ex.Message; }
            catch (TaskCanceledException) { error = "La subida a R2 tardó demasiado"; }
            if (intento >= 3)
            {
                var tamano = new FileInfo(archivo).Length;
                var mensaje = error + " (" + Tamano(tamano) + ", 3 intentos)";
                // After the last attempt, connection drops and timeouts go through DeAfuera.
                // Failed statuses stay as InvalidOperationException.
                throw error.StartsWith("Se cortó") || error.StartsWith("La subida a R2 tardó") ? DeAfuera(mensaje) : new InvalidOperationException(mensaje);
            }
            await Task.Delay(3000 * intento);
        }
    }

    /// <summary>El código y el mensaje del error que contesta R2 en su XML, o el
    /// comienzo del texto si no trae código.</summary>
    public static string CodigoR2(string? xml)
    {
        if (string.IsNullOrEmpty(xml)) return "";
        // The bounded lengths keep the extracted code under 80 characters and the message under
        // 200.
        var codigo = Regex.Match(xml, "<Code>([^<]{1,80})</Code>");
        var mensaje = Regex.Match(xml, "<Message>([^<]{1,200})</Message>");
        // When there is no code, the first 150 characters of the body are shown instead.
        if (!codigo.Success) return " · " + (xml.Length > 150 ? xml[..150] : xml);
        return " · " + codigo.Groups[1].Value + (mensaje.Success ? ": " + mensaje.Groups[1].Value : "");
    }

    /// <summary>La dirección de subida de un solo archivo (ver <see cref="DireccionesSubida"/>).</summary>
    public static async Task<string> DireccionSubida(string equipo, string clave)
        => (await DireccionesSubida(equipo, [clave]))[clave];

    /// <summary>Vacía lo que quedó en la dirección de subida.</summary>
    public static async Task Vaciar(string urlSubida)
        => await R2Archivo.Vaciar(HttpLargo, urlSubida);

    /// <summary>
    /// For example, 1572864 bytes gives "1.5 MB" and 500 bytes gives "1 KB", because the minimum
    /// shown is 1 KB.
    /// </summary>
    public static string Tamano(long b) => b >= 1048576 ? (b / 1048576.0).ToString("0.0") + " MB" : Math.Max(1L, b / 1024) + " KB";

    /// <summary>Copia la base a un temporal si nadie la tiene abierta; si está abierta,
    /// usa la copia automática más nueva.</summary>
    public static (string Ruta, string Nombre) BaseSinPrograma()
    {
        var origen = RutaDeLaBase();
        if (origen != null && File.Exists(origen))
        {
            try
            {
                // Opening with read-only sharing throws IOException if another process has the
                // file open for writing. That exception sends the code to the automatic copies.
                using (new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.Read)) { }   // libre
                var copia = Path.Combine(Path.GetTempPath(), "vf-base-" + Guid.NewGuid().ToString("N") + ".fdb");
                File.Copy(origen, copia);
                return (copia, Path.GetFileName(origen));
            }
            catch (IOException)                                                  // la base está abierta
            {                                                                    // copia automática más nueva; si no hay, corta
                var carpetaAuto = Path.Combine(Path.GetDirectoryName(origen) ?? "", "Respaldos automaticos");
                // The newest automatic copy is chosen by last write time, not by file name.
                var ultima = Directory.Exists(carpetaAuto) ? new DirectoryInfo(carpetaAuto).GetFiles("*.vfresp").OrderByDescending(f => f.LastWriteTime).FirstOrDefault() : null;
                if (ultima != null) return (ultima.FullName, ultima.Name);
                throw new InvalidOperationException("La base está abierta por Venta Fácil y no hay copias automáticas: pedila con el programa abierto");
            }
        }
        throw new InvalidOperationException("No encontré la base (config.json)");
    }

    /// <summary>La ruta completa de la base, leída del config.json del programa
    /// (relativa a la carpeta del programa).</summary>
    public static string? RutaDeLaBase()
    {
        try
        {
            var cfg = Path.Combine(AppContext.BaseDirectory, "config.json");
            var ruta = "PUNTODEVENTA.FDB";
            if (File.Exists(cfg))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                if (doc.RootElement.TryGetProperty("RutaBaseDatos", out var b)
                    && b.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(b.GetString()))
                    ruta = b.GetString()!;
            }
            // If the configured path is absolute, Path.Combine ignores the program folder. With no
            // config, or an empty value, the default file in the program folder is used. Any error
            // returns null.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ruta));
        }
        catch { return null; }
    }
}

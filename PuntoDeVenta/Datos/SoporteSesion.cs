namespace PuntoDeVenta.Datos;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Permiso para entrar por el control remoto.
///
/// ESTÁ A PEDIDO: el permiso se abre cuando el CLIENTE toca «Aceptar» en el pedido, y dura
/// 24 HORAS desde el aceptado. No hay permiso permanente.
/// En las compus de prueba el aceptado es automático, pero igual a pedido y de 24 horas.
/// </summary>
public static class SoporteSesion
{
    /// <summary>
    /// Las compus de prueba donde el «Aceptar» es automático.
    /// </summary>
    private static readonly string[] CompusDeMeldara = ["C3EE87DF", "617ACA5F"];

    /// <summary>Cuánto dura el permiso desde que el cliente toca «Aceptar».</summary>
    public static readonly TimeSpan Duracion = TimeSpan.FromHours(24);

    /// <summary>Se llena al arrancar.</summary>
    public static Func<string> Equipo = () => ControlRemoto.CodigoEquipo();
    public static Action<string> Anotar = _ => { };

    /// <summary>
    /// Muestra el cartel con <b>Aceptar / No Aceptar</b>: el cliente elige él. Es la única entrada.
    /// </summary>
    public static Action<Action<bool?>>? MostrarPedido;
    public static bool DejarFijo;
    public static DateTime UltimoSondeo { get; private set; } = DateTime.MinValue;
    private static bool _cartelAbierto, _respondiendo, _huboSesion;

    /// <summary>Dónde sobrevive el permiso: junto al programa o en la carpeta del usuario.</summary>
    public static string Archivo => Path.Combine(AppContext.BaseDirectory, "soporte-aceptado.txt");
    public static string ArchivoUsuario => ArchivoUsuarioFijo ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Venta Facil", "soporte-sesion.txt");
    public static string? ArchivoUsuarioFijo;

    /// <summary>
    /// Lee el permiso: el de junto al programa vale siempre que diga «ACEPTADO»; el de la carpeta
    /// del usuario solo si trae la marca «HASTA».
    /// </summary>
    private static string? LeerPermiso()
    {
        string? vencido = null;
        foreach (var donde in new[] { Archivo, ArchivoUsuario })
        {
            try
            {
                if (!File.Exists(donde)) continue;
                var texto = File.ReadAllText(donde);
                if (!texto.Contains("ACEPTADO")) continue;
                // A file beside the program counts even without an expiry mark, while one in the
                // user folder counts only with it. An expired one is returned only when no other
                // counts, so a stale file beside the program does not hide a newer session in the
                // user folder.
                if (donde == Archivo || HastaDe(texto) != null)
                {
                    if (!(HastaDe(texto) <= DateTime.UtcNow)) return texto;
                    vencido ??= texto;
                }
            }
            catch { }
        }
        return vencido;
    }

    /// <summary>Guarda el permiso junto al programa y, si no se puede, en la carpeta del usuario.</summary>
    private static string? GuardarPermiso(string texto)
    {
        try { File.WriteAllText(Archivo, texto); return Archivo; }
        catch (Exception e)
        {
            Anotar($"No se pudo guardar el permiso al lado del programa ({e.GetType().Name}): se guarda en la carpeta del usuario");
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArchivoUsuario)!);
            File.WriteAllText(ArchivoUsuario, texto);
            return ArchivoUsuario;
        }
        catch (Exception e)
        {
            Anotar($"No se pudo guardar el permiso del soporte: {e.Message}");
            return null;
        }
    }

    private static void BorrarSesion()
    {
        // Solo los de sesión: sesión es el texto que trae la marca "HASTA".
        foreach (var donde in new[] { Archivo, ArchivoUsuario })
            try { if (File.Exists(donde) && HastaDe(File.ReadAllText(donde)) != null) File.Delete(donde); }
            catch (Exception e) { Anotar($"No se pudo sacar el permiso: {e.Message}"); }
    }

    /// <summary>
    /// Hasta cuándo vale el permiso: la marca que pone el programa cuando el cliente toca «Aceptar»
    /// ("… (a pedido) HASTA 2026-05-15T01:01:59.3838030Z"). Sin marca devuelve null.
    /// </summary>
    public static DateTime? HastaDe(string texto)
    {
        var i = texto.IndexOf("HASTA ", StringComparison.Ordinal);
        if (i < 0) return null;
        // The offset 6 is the length of "HASTA " including the space; the timestamp ends at the
        // first space or line break.
        var resto = texto[(i + 6)..].Trim();
        var fin = resto.IndexOfAny([' ', '\r', '\n']);
        // An unparseable expiry becomes DateTime.MinValue rather than null, so Permiso treats it
        // as expired instead of as a permanent, unmarked permission.
        return DateTime.TryParse(fin > 0 ? resto[..fin] : resto,
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var hasta)
            ? hasta.ToUniversalTime() : DateTime.MinValue;   // ilegible: vencido, no «para siempre»
    }

    /// <summary>
    /// ¿Hay permiso vigente? Si no se puede leer, no hay permiso.
    /// </summary>
    public static bool Permiso
    {
        get
        {
            try
            {
                var texto = LeerPermiso();
                if (texto == null) return false;
                var hasta = HastaDe(texto);
                // Sin marca «HASTA» cuenta; con marca solo vale si es futura.
                return hasta == null || hasta > DateTime.UtcNow;
            }
            catch { return false; }
        }
    }

    /// <summary>¿El permiso leído trae la marca «HASTA»?</summary>
    public static bool EsSesion
    {
        get
        {
            try
            {
                var texto = LeerPermiso();
                return texto != null && HastaDe(texto) != null;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// El permiso de antes (sin marca «HASTA») se mueve a un archivo aparte que ya no cuenta como
    /// permiso. Devuelve true si había permiso viejo y se movió.
    /// </summary>
    public static bool MigrarViejo()
    {
        try
        {
            if (!File.Exists(Archivo)) return false;
            var texto = File.ReadAllText(Archivo);
            // Only an ACEPTADO file without an expiry mark is moved; files that already have one
            // stay put.
            if (!texto.Contains("ACEPTADO") || HastaDe(texto) != null) return false;   // no hay o ya es de la marca HASTA
            var viejo = Path.Combine(AppContext.BaseDirectory, "soporte-aceptado.viejo.txt");
            // Any earlier .viejo file is overwritten.
            File.Move(Archivo, viejo, overwrite: true);
            Anotar("El soporte permanente de antes ya no vale: desde ahora solo con «Aceptar» a pedido");
            return true;
        }
        catch (Exception e) { Anotar($"No se pudo pasar el permiso viejo: {e.Message}"); return false; }
    }

    private static async Task<JsonNode?> Llamar(string funcion, object cuerpo)
    {
        try
        {
            var acuse = await RespaldoCompu.Rpc(funcion, JsonSerializer.Serialize(cuerpo));
            return string.IsNullOrWhiteSpace(acuse) ? null : JsonNode.Parse(acuse);
        }
        catch (Exception e) { Anotar($"{funcion}: {e.Message}"); return null; }
    }

    /// <summary>
    /// Avisa a la nube que un intento de entrada se cayó por falta de permiso. Mientras se está
    /// respondiendo un pedido, se calla.
    /// </summary>
    public static async Task<bool> AvisarSinPermiso(string negocio, string aparato)
    {
        if (_respondiendo) return false;
        return await Llamar("medico_permiso", new { equipo = Equipo(), negocio, rol = "compu", aparato, permitido = false }) != null;
    }

    /// <summary>
    /// Un ciclo del permiso a pedido: cierra la sesión vencida o terminada, avisa a la nube de una
    /// sesión sin permiso, acepta solo en las compus de prueba o muestra el cartel. Devuelve el
    /// resumen que manda la nube, si hay.
    /// </summary>
    public static async Task<string?> Sondear()
    {
        UltimoSondeo = DateTime.Now;
        var permiso = Permiso;
        // Si tenía permiso y venció, la sesión se termina sola
        if (_huboSesion && !permiso) await Terminar("venció la sesión", avisarNube: true);

        // A failed or non-object reply returns before any branch runs, so a network outage never
        // closes or opens a session here.
        if (await Llamar("medico_pedido", new { equipo = Equipo() }) is not JsonObject o) return null;   // fallo: no cambia nada
        var pedido = o["pedido"] is JsonValue va && va.TryGetValue<bool>(out var b1) && b1;
        var sesion = o["sesion"] is JsonValue vs && vs.TryGetValue<bool>(out var b2) && b2;
        // El resumen va en la misma respuesta del sondeo y se lo pasa al programa.
        var resumen = o["resumen"] is JsonValue vr && vr.TryGetValue<string>(out var rt) && !string.IsNullOrWhiteSpace(rt) ? rt.Trim() : null;
        // Permission is read again because Terminar or the time spent waiting on the call may have
        // changed it since the start of the cycle.
        permiso = Permiso;   // pudo vencer recién
        if (permiso && EsSesion)
        {
            _huboSesion = true;
            // The session is closed only when the cloud reports none and no response is in flight,
            // so an acceptance being confirmed is not undone.
            if (!sesion && !_respondiendo) await Terminar("Meldara terminó el soporte", avisarNube: false);
        }
        else if (!permiso && !pedido && sesion && !_respondiendo && !_cartelAbierto)
        {
            // La nube tiene la sesión abierta pero acá no hay permiso.
            Anotar("La nube tenía una sesión abierta pero acá no hay permiso: se cierra");
            await Llamar("medico_sesion_terminar", new { equipo = Equipo() });
        }
        else if (!permiso && pedido && !_respondiendo && SinPreguntar)
        {
            // Compu de prueba o dejada fija: el «Aceptar» es automático.
            Anotar("Compu de prueba de Meldara: el soporte se acepta solo, sin cartel");
            // The flag is set before the task starts so the next poll cannot launch a second
            // automatic acceptance while this one is pending.
            _respondiendo = true;
            _ = Task.Run(() => Responder(true));   // fuera del sondeo, como la rama del cartel
        }
        else if (!permiso && pedido && !_cartelAbierto && MostrarPedido != null)
        {
            _cartelAbierto = true;
            // The flag is cleared in the callback or if showing throws; a null answer means the
            // prompt closed with no choice and sends nothing.
            try { MostrarPedido(respuesta =>
            {
                _cartelAbierto = false;
                if (respuesta is { } acepta)
                    _ = Task.Run(() => Responder(acepta));
            }); }
            catch { _cartelAbierto = false; }
        }
        return resumen;
    }

    /// <summary>
    /// El «Aceptar» es automático en esta compu: es una de las de prueba o quedó dejada fija.
    /// </summary>
    public static bool SinPreguntar
    {
        get
        {
            try
            {
                // Mayúsculas y solo letras y dígitos.
                var yo = new string((Equipo() ?? "").ToUpperInvariant().ToCharArray().Where(char.IsLetterOrDigit).ToArray());
                return System.Array.IndexOf(SoporteSesion.CompusDeMeldara, yo) >= 0 || EsFijo;
            }
            catch { return false; }
        }
    }

    /// <summary>El «Aceptar»/«No aceptar» del cartel (que es la única entrada).</summary>
    public static async Task Responder(bool acepta)
    {
        // While this is true, Sondear neither ends the session nor reports a missing permission,
        // and AvisarSinPermiso stays silent; finally always clears it.
        _respondiendo = true;
        try
        {
            // El permiso se escribe solo cuando la nube confirmó la respuesta.
            var o = await Llamar("medico_pedido_responder", new { equipo = Equipo(), acepta });
            // Only a JSON boolean true counts as confirmation; null, an object or any other reply
            // means the request is treated as expired.
            var acuse = o is JsonValue v && v.TryGetValue<bool>(out var b) ? b : false;
            if (acepta && acuse)
            {
                // The shown timestamp is local time, but the expiry is UTC in round-trip format;
                // for example, accepting at 2026-05-14T01:01Z writes HASTA
                // 2026-05-15T01:01:00.0000000Z.
                var path = GuardarPermiso("ACEPTADO " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " (a pedido) HASTA " + DateTime.UtcNow.Add(Duracion).ToString("O"));   // marca de vencimiento: Permiso la lee
                _huboSesion = true;   // así cuando venza aviso a la nube
                // El cliente marcó dejarlo fijo: queda fijo en esta compu.
                if (DejarFijo)
                {
                    // The checkbox is cleared before the write, so it applies to a single
                    // acceptance even when writing the fixed file fails.
                    DejarFijo = false;
                    try { Directory.CreateDirectory(Path.GetDirectoryName(ArchivoFijo)!); File.WriteAllText(ArchivoFijo, $"FIJO {DateTime.Now:yyyy-MM-dd HH:mm} (lo tildó el cliente en el cartel)"); Anotar("El cliente dejó el soporte fijo en esta compu: los próximos pedidos se aceptan sin cartel"); }
                    catch (Exception e) { Anotar($"No se pudo dejar fijo el soporte: {e.Message}"); }
                }
                ControlRemoto.Timbre.Despertar();
                Anotar($"El cliente aceptó el soporte: sesión de hasta {Duracion.TotalHours} horas (permiso en {path ?? "NINGÚN LADO"})");
                try { ControlRemoto.Ayudante.Asegurar(true); }
                catch { }
                try { Anotar(ServicioAdmin.PrenderSistema(ArchivoUsuario) is { } porQueAdmin ? $"Control con privilegios de administrador: {porQueAdmin}" : "Control con privilegios de administrador: el servicio VF Soporte Admin no está instalado (queda el control común)"); }
                catch (Exception e) { Anotar($"Control con privilegios de administrador: {e.Message}"); }
            }
            else if (acepta)
                Anotar("El cliente aceptó, pero el pedido ya había vencido: no se abrió ninguna sesión");
            else Anotar("El cliente tocó «No Aceptar»");
        }
        catch (Exception e) { Anotar($"Falló el «Aceptar»: {e.GetType().Name}: {e.Message}"); }
        finally { _respondiendo = false; }
    }

    /// <summary>Cierre limpio: saca el permiso, corta el control remoto y quita la franja.</summary>
    public static async Task Terminar(string porque, bool avisarNube)
    {
        // The permission file is removed first so that, even if cutting the connection fails, a
        // later poll sees no permission.
        try { BorrarSesion(); } catch (Exception e) { Anotar($"No se pudo sacar el permiso: {e.Message}"); }
        _huboSesion = false;
        // The banner flag is reset here so ControlarFranja can show it again on the next session.
        _franjaPuesta = false;
        try { ControlRemoto.Cortar(porque); } catch { }
        try { QuitarFranja?.Invoke(); }
        catch { }
        Anotar($"Terminó el soporte ({porque})");
        if (avisarNube) await Llamar("medico_sesion_terminar", new { equipo = Equipo() });
    }

    /// <summary>
    /// Pone o saca la franja de «sesión abierta»; su «Terminar» corta el soporte igual que el cartel.
    /// </summary>
    public static Action? QuitarFranja;
    private static bool _franjaPuesta;
    public static void ControlarFranja(bool debeEstar)
    {
        try
        {
            if (debeEstar && !_franjaPuesta && MostrarFranja != null)
            {
                _franjaPuesta = true;
                // Terminar runs on a worker task so the banner's click handler does not wait on
                // the cloud call.
                MostrarFranja(() => _ = Task.Run(() => Terminar("el cliente tocó Terminar", avisarNube: true)));
            }
            else if (!debeEstar && _franjaPuesta)
            {
                _franjaPuesta = false;
                QuitarFranja?.Invoke();
            }
        }
        catch { _franjaPuesta = false; }
    }
    public static Action<Action>? MostrarFranja;

    /// <summary>
    /// The fixed marker sits in the user-folder directory, or beside the program when that
    /// directory is null.
    /// </summary>
    public static string ArchivoFijo => Path.Combine(Path.GetDirectoryName(ArchivoUsuario) ?? AppContext.BaseDirectory, "soporte-fijo.txt");

    /// <summary>¿Quedó el soporte fijo en esta compu?</summary>
    public static bool EsFijo
    {
        // Only the file's existence matters; its contents are never read.
        get { try { return File.Exists(ArchivoFijo); } catch { return false; } }
    }
}

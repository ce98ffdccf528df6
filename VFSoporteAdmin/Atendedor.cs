using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PuntoDeVenta.Datos;

namespace VFSoporteAdmin;

static class Atendedor
{
    // El pipe lo atiende el servicio en la misma máquina. Los pedidos se atienden solo con el permiso del
    // soporte (soporte-aceptado.txt), también «sistema»: la sesión de la carpeta del usuario (soporte-sesion.txt)
    // la puede escribir cualquiera, así que no da permiso. Sin él, se rechaza.

    const int LargoMaximo = 1 << 18; // un pedido de algunas líneas apenas; un largo desproporcionado es un error o un bicho

    // Una sola para todos: nunca dos limpiezas a la vez sobre los mismos archivos
    static readonly SemaphoreSlim UnoPorVez = new(1, 1);
    static readonly object CandadoRegistro = new();

    internal static string Datos = Path.Combine(ServicioAdmin.CarpetaInstalado, "datos");
    internal static string Programa = "";

    // Una línea en el registro para ver después qué se hizo
    internal static void Anotar(string texto)
    {
        try
        {
            lock (CandadoRegistro)
            {
                Directory.CreateDirectory(Datos);
                var archivo = Path.Combine(Datos, "registro.log");
                var datoArchivo = new FileInfo(archivo);
                if (datoArchivo.Exists && datoArchivo.Length > 1_048_576) File.Move(archivo, archivo + ".viejo", true);
                File.AppendAllText(archivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {texto.Replace("\r"," ").Replace("\n"," ")}{Environment.NewLine}");
            }
        }
        catch { }
    }

    // El soporte dejó su ventana abierta y apareció el "ACEPTADO": recién ahí se atienden los pedidos
    static bool Permiso() => PermisoEn(Path.Combine(Programa, "soporte-aceptado.txt"), false);

    // Permiso del soporte: el archivo y su vencimiento. Sin vencimiento vale, salvo que se pida una sesión
    static bool PermisoEn(string archivo, bool soloSesion)
    {
        try
        {
            if (!File.Exists(archivo)) return false;
            var texto = File.ReadAllText(archivo);
            if (!texto.Contains("ACEPTADO")) return false;
            var donde = texto.IndexOf("HASTA ", StringComparison.Ordinal);
            if (donde < 0) return !soloSesion;
            var pedazo = texto[(donde + 6)..].Trim().Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
            return DateTime.TryParse(pedazo, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var hasta)
                   && hasta.ToUniversalTime() > DateTime.UtcNow;
        }
        catch { return false; }
    }

    // La carpeta donde está el programa, del registro donde lo escribe el instalador
    internal static string LeerPrograma()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\VFSoporteAdmin\Parameters");
        return ((key?.GetValue("Programa") as string) ?? "").Trim().TrimEnd('\\');
    }

    internal static void Andar(string nombrePipe, bool prueba, CancellationToken parar, Action pararServicio)
    {
        if (!prueba)
        {
            // Solo el lugar de instalación es confiable: si esto corriera desde otro lado (copiado a una carpeta
            // donde el usuario puede escribir), no se atiende.
            var aca = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            if (!string.Equals(aca, Path.GetFullPath(ServicioAdmin.CarpetaInstalado).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            { Anotar($"NO ATIENDE: el servicio tiene que correr desde {ServicioAdmin.CarpetaInstalado} y está en {aca}"); pararServicio(); return; }
            Programa = LeerPrograma();
        }
        Directory.CreateDirectory(Datos);
        LimpiezaCompu.CarpetaPrograma = Programa + "\\";
        Anotar($"Arranca (versión {ServicioAdmin.Version}{(prueba ? ", PRUEBA como " + Environment.UserName : "")}) · programa: {Programa} · permiso del soporte: {(Permiso() ? "sí" : "no")}");

        if (!prueba)
            // De vez en cuando mira si Venta Fácil sigue instalado: si lo sacaron, se desinstala a sí mismo
            _ = Task.Run(async () =>
            {
                var faltas = 0;
                while (!parar.IsCancellationRequested)
                {
                    faltas = Programa == "" || !File.Exists(Path.Combine(Programa, "PuntoDeVenta.exe")) ? faltas + 1 : 0;
                    if (faltas >= 2) { Anotar($"Venta Fácil ya no está en {Programa}: el servicio se saca solo"); Instalador.SacarseSolo(); pararServicio(); return; }
                    try { await Task.Delay(faltas > 0 ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(6), parar); } catch { break; }
                }
            });

        var primero = true;
        while (!parar.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(nombrePipe, PipeDirection.InOut, 4, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | (primero ? PipeOptions.FirstPipeInstance : PipeOptions.None), 4096, 4096,
                    Permisos(prueba), HandleInheritability.None);
                primero = false;
            }
            catch (Exception ex)
            { if (primero) Anotar($"No se pudo abrir el pipe: {ex.Message}"); if (parar.WaitHandle.WaitOne(primero ? 10_000 : 1_000)) break; continue; }

            try { pipe.WaitForConnectionAsync(parar).GetAwaiter().GetResult(); }
            catch { pipe.Dispose(); continue; } // cortado (el while termina) o un cliente que se fue enseguida: se sigue atendiendo

            _ = Task.Run(() => Conversar(pipe, parar));
        }
    }

    // Prueba desde la consola, sin servicio: atiende en un pipe aparte durante diez minutos como mucho
    internal static int PruebaConsola(string programa)
    {
        Programa = Path.GetFullPath(programa).TrimEnd('\\');
        Datos = Path.Combine(Path.GetTempPath(), "vf-soporte-admin-prueba");
        Console.WriteLine($"Atendiendo en VentaFacil.SoporteAdmin.1.prueba (Ctrl+C corta). Registro: {Path.Combine(Datos, "registro.log")}");
        using var parar = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; parar.Cancel(); };
        Andar("VentaFacil.SoporteAdmin.1.prueba", prueba: true, parar.Token, () => { });
        return 0;
    }

    static PipeSecurity Permisos(bool prueba)
    {
        var r = new PipeSecurity();
        r.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        r.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        r.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        r.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        if (prueba)
            r.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return r;
    }

    static async Task Conversar(NamedPipeServerStream pipe, CancellationToken parar)
    {
        using var _ = pipe;
        var cliente = ServicioAdmin.RutaDelProceso(pipe.SafePipeHandle.DangerousGetHandle(), false) ?? "?";
        var escritor = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        void Enviar(JsonObject o) { try { escritor.WriteLine(o.ToJsonString()); } catch { } }
        void AvisarPaso(int i, string paso) => Enviar(new() { ["i"] = i, ["paso"] = paso });

        var respuesta = new JsonObject { ["fin"] = true, ["version"] = ServicioAdmin.Version };
        try
        {
            var texto = await LeerLinea(pipe, parar);
            if (texto is null || JsonNode.Parse(texto) is not JsonObject pedido) return;
            var op = pedido["op"]?.ToString() ?? "";

            var permitido = Permiso();
            respuesta["permiso"] = permitido;

            if (op == "hola")
            {
                // Cara presentable en la ventana del soporte: versión, si hay permiso y cuántas cosas hay guardadas
                respuesta["guardados"] = LimpiezaCompu.Guardados(Datos).Count;
            }
            else if (op == "sistema")
            {
                // Abrir VF Soporte como Sistema, para el control con privilegios.
                var sesion = (pedido["sesion"]?.ToString() ?? "").Trim();
                // La sesión va dentro del pedido y se le pasa a VF Soporte solo si es el archivo de una carpeta
                // "C:\Users\<alguien>\AppData\Local\Venta Facil\". Permiso da solo el de arriba: ese archivo lo
                // escribe el usuario, y con él cualquiera abriría VF Soporte como Sistema.
                var sesionTraida = sesion.StartsWith(@"C:\Users\", StringComparison.OrdinalIgnoreCase)
                                   && sesion.EndsWith(@"\AppData\Local\Venta Facil\soporte-sesion.txt", StringComparison.OrdinalIgnoreCase) && !sesion.Contains("..")
                                   && !sesion.Contains('"');
                var soporte = Path.Combine(Programa, "VF Soporte.exe");
                if (!permitido)
                {
                    respuesta["fallas"] = new JsonArray("Sin una sesión de soporte aceptada: no se abre el control con privilegios");
                    Anotar($"RECHAZADO «sistema» de {cliente}: sin sesión aceptada");
                }
                else if (!File.Exists(soporte))
                    respuesta["fallas"] = new JsonArray($"No está {soporte}");
                else
                {
                    var res = Elevado.AbrirComoSistema(soporte, $"--sistema{(sesionTraida ? " \"" + sesion + "\"" : "")}", Anotar);
                    respuesta[res.StartsWith("Listo") ? "hechos" : "fallas"] = new JsonArray(res);
                }
            }
            else if (!permitido)
            {
                respuesta["fallas"] = new JsonArray("Sin el permiso del soporte (soporte-aceptado.txt): no se hace nada");
                Anotar($"RECHAZADO «{op}» de {cliente}: sin el permiso del soporte");
            }
            else if (op == "limpiar")
            {
                var pedidos = LeerPedidos(pedido["pedidos"]);
                Anotar($"Pedido «limpiar» de {cliente}: {pedidos.Count} cosas");
                await UnoPorVez.WaitAsync(parar);
                try
                {
                    var res = LimpiezaCompu.HacerPedidosAdmin(pedidos, Datos, AvisarPaso, Anotar);
                    respuesta["hechos"] = new JsonArray(res.Hechos.Select(h => JsonValue.Create(h)!).ToArray());
                    respuesta["fallas"] = new JsonArray(res.Fallas.Select(f => JsonValue.Create(f)!).ToArray());
                    Anotar($"Terminó «limpiar»: hechos {string.Join(" · ", res.Hechos)} | fallas {string.Join(" · ", res.Fallas)}");
                }
                finally { UnoPorVez.Release(); }
            }
            else if (op == "deshacer")
            {
                Anotar($"Pedido «deshacer» de {cliente}");
                await UnoPorVez.WaitAsync(parar);
                try
                {
                    // Deshacer lo hecho en el arranque de toda la compu
                    var fueron = LimpiezaCompu.DeshacerAdmin(Datos, Anotar);
                    respuesta["hechos"] = new JsonArray($"Volvieron a arrancar solos {fueron} (de toda la compu)");
                }
                finally { UnoPorVez.Release(); }
            }
            else if (op == "cerrar_control")
            {
                Anotar($"Pedido «cerrar_control» de {cliente}");
                respuesta["hechos"] = new JsonArray(CerrarControl(ServicioAdmin.PidDelCliente(pipe.SafePipeHandle.DangerousGetHandle())));
            }
            else if (op == "abrir")
            {
                // Abrir un programa o un archivo que ya está en la compu (la carpeta de la caja, un comprobante,
                // un Excel), como el usuario con privilegios; si no existe, se rechaza
                var ruta = (pedido["ruta"]?.ToString() ?? "").Trim().Trim('"');
                var args = pedido["args"]?.ToString() ?? "";
                if (ruta == "" || !File.Exists(ruta))
                { respuesta["fallas"] = new JsonArray("No existe el archivo: " + ruta); Anotar($"RECHAZADO «abrir» de {cliente}: no existe {ruta}"); }
                else
                {
                    Anotar($"Pedido «abrir» de {cliente}: {ruta} {args}".Trim());
                    var abrio = Elevado.AbrirComoUsuarioElevado(ruta, args, Anotar);
                    if (abrio.StartsWith("Listo")) respuesta["hechos"] = new JsonArray(abrio);
                    else respuesta["fallas"] = new JsonArray(abrio);
                }
            }
            else
            {
                respuesta["fallas"] = new JsonArray("Pedido desconocido");
                Anotar($"RECHAZADO pedido desconocido de {cliente}");
            }
            respuesta["guardados"] ??= LimpiezaCompu.Guardados(Datos).Count;
        }
        catch (Exception ex)
        {
            respuesta["fallas"] = new JsonArray($"Error en el servicio: {ex.Message}");
            Anotar($"ERROR atendiendo a {cliente}: {ex.GetType().Name}: {ex.Message}");
        }
        Enviar(respuesta);
    }

    // La sesión de soporte terminó: se cierran las copias de VF Soporte que corren desde la carpeta del
    // programa y se borra soporte-sistema.txt
    static string CerrarControl(uint pidQuePide)
    {
        var cerradas = 0;
        var carpeta = Path.GetFullPath(Programa).TrimEnd('\\') + "\\";
        foreach (var p in Process.GetProcessesByName("VF Soporte"))
        {
            try
            {
                var ruta = p.MainModule?.FileName;
                // El que pidió el cierre corre desde esta misma carpeta y no se cierra
                if (p.Id != pidQuePide && ruta is not null && Path.GetFullPath(ruta).StartsWith(carpeta, StringComparison.OrdinalIgnoreCase))
                { p.Kill(true); p.WaitForExit(5000); cerradas++; Anotar($"  cerrado VF Soporte {p.Id}"); }
            }
            catch (Exception ex) { Anotar($"  no se pudo cerrar VF Soporte: {ex.Message}"); }
            finally { p.Dispose(); }
        }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Venta Facil", "soporte-sistema.txt")); }
        catch { }
        return $"Listo: {cerradas} copia(s) de VF Soporte cerradas (control con privilegios y sala de control remoto)";
    }

    // Lo que viene en el pedido, sin confiar en nada: a lo sumo 300, cada texto con su largo acotado
    static List<PedidoAdmin> LeerPedidos(JsonNode? nodo)
    {
        var pedidos = new List<PedidoAdmin>();
        if (nodo is not JsonArray lista) return pedidos;
        foreach (var m in lista.Take(300))
        {
            if (m is not JsonObject o) continue;
            pedidos.Add(new PedidoAdmin
            {
                Nombre = Acotar(o["Nombre"], 200), Clave = Acotar(o["Clave"], 300),
                Vista = Acotar(o["Vista"], 4), Arranque = Acotar(o["Arranque"], 300), Donde = Acotar(o["Donde"], 20),
                Accion = Enum.TryParse<AccionLimpieza>(Acotar(o["Accion"], 30), out var a) && a != AccionLimpieza.Ver ? a : AccionLimpieza.Normalizar,
            });
        }
        return pedidos;
    }

    // Una línea (hasta el salto), con quince segundos como mucho; el largo, siempre acotado
    static async Task<string?> LeerLinea(Stream s, CancellationToken parar)
    {
        using var tiempo = CancellationTokenSource.CreateLinkedTokenSource(parar);
        tiempo.CancelAfter(TimeSpan.FromSeconds(15));
        using var memoria = new MemoryStream();
        var buffer = new byte[4096];
        while (memoria.Length < LargoMaximo)
        {
            var leidos = await s.ReadAsync(buffer, tiempo.Token);
            if (leidos == 0) break;
            var salto = Array.IndexOf(buffer, (byte)'\n', 0, leidos);
            memoria.Write(buffer, 0, salto >= 0 ? salto : leidos);
            if (salto >= 0) return Encoding.UTF8.GetString(memoria.ToArray());
        }
        return null;
    }

    // Un texto del pedido, cortado a un largo máximo
    internal static string Acotar(JsonNode? n, int largo) { var s = n?.ToString() ?? ""; return s.Length > largo ? s[..largo] : s; }

    // Para probar desde la consola: manda un pedido al pipe del servicio (o al de prueba, con --prueba) y
    // muestra las respuestas
    internal static int Pedir(string[] args)
    {
        var prueba = args.Contains("--prueba");
        var pedido = args.LastOrDefault(a => a != "--prueba") ?? "{\"op\":\"hola\"}";
        if (pedido.StartsWith('@'))
            pedido = File.ReadAllText(pedido[1..]).Replace("\r", "").Replace("\n", " ");
        using var cliente = new NamedPipeClientStream(".", "VentaFacil.SoporteAdmin.1" + (prueba ? ".prueba" : ""), PipeDirection.InOut);
        cliente.Connect(5000);
        Console.WriteLine($"Servidor: {ServicioAdmin.RutaDelProceso(cliente.SafePipeHandle.DangerousGetHandle(), true) ?? "?"}");
        var escritor = new StreamWriter(cliente, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        var lector = new StreamReader(cliente, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        escritor.WriteLine(pedido);
        string? linea;
        while ((linea = lector.ReadLine()) != null)
        {
            Console.WriteLine(linea);
            if (linea.Contains("\"fin\"")) break;
        }
        return 0;
    }
}

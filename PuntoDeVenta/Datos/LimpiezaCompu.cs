using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace PuntoDeVenta.Datos;

/// <summary>
/// La limpieza de la compu: qué programas hay (las claves Uninstall del registro) y qué arranca solo (las claves
/// Run y las carpetas de Inicio); desinstala o saca del arranque lo que se pide, guardando lo sacado para poder
/// volverlo a poner. La carpeta del programa nunca se ofrece para borrar.
/// </summary>
public static class LimpiezaCompu
{
    public static Action<int, string> Avance = (_, _) => { };
    public static Action<string> Registro = _ => { };
    /// <summary>La carpeta del programa (con la barra al final): lo que está adentro no se toca.</summary>
    public static string CarpetaPrograma = AppContext.BaseDirectory;

    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    static readonly string[] Lugares = ["HKLM64", "HKLM32", "HKCU", "InicioTodos", "InicioUsuario"];
    static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    static readonly object Candado = new();

    /// <summary>Dónde vive un arranque: la raíz del registro (con su clave Run) o la carpeta de Inicio.</summary>
    static (RegistryKey? Raiz, string? Carpeta) Lugar(string donde) => donde switch
    {
        "HKLM64" => (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), null),
        "HKLM32" => (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), null),
        "HKCU" => (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), null),
        "InicioTodos" => (null, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)),
        "InicioUsuario" => (null, Environment.GetFolderPath(Environment.SpecialFolder.Startup)),
        _ => throw new InvalidDataException("Lugar de arranque desconocido: " + donde),
    };

    static bool EsDelPrograma(string? ruta)
        => !string.IsNullOrWhiteSpace(ruta) && ruta.Trim('"', ' ').StartsWith(CarpetaPrograma.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    static List<ArranqueSolo> Arranques()
    {
        var lista = new List<ArranqueSolo>();
        foreach (var donde in Lugares)
        {
            var (raiz, carpeta) = Lugar(donde);
            if (raiz != null)
            {
                using (raiz)
                using (var run = raiz.OpenSubKey(Run))
                    foreach (var nombre in run?.GetValueNames() ?? [])
                        lista.Add(new ArranqueSolo { Nombre = nombre, Comando = run!.GetValue(nombre)?.ToString() ?? "", Donde = donde });
            }
            else if (Directory.Exists(carpeta))
                foreach (var archivo in Directory.GetFiles(carpeta).Where(a => !a.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    lista.Add(new ArranqueSolo { Nombre = Path.GetFileName(archivo), Comando = archivo, Donde = donde });
        }
        return lista;
    }

    /// <summary>Los programas instalados (las dos vistas de la máquina y la del usuario), con lo que arranca solo.</summary>
    public static List<ProgramaCompu> Escanear()
    {
        var programas = new List<ProgramaCompu>();
        foreach (var (hive, vista, nombreVista) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64, "64"),
                     (RegistryHive.LocalMachine, RegistryView.Registry32, "32"), (RegistryHive.CurrentUser, RegistryView.Default, "usr") })
        {
            using var raiz = RegistryKey.OpenBaseKey(hive, vista);
            using var claves = raiz.OpenSubKey(Uninstall);
            foreach (var id in claves?.GetSubKeyNames() ?? [])
            {
                using var k = claves!.OpenSubKey(id);
                if (k?.GetValue("DisplayName") is not string nombre || nombre.Trim() == "" || k.GetValue("SystemComponent") is 1
                    || programas.Any(p => p.ClaveRegistro == id)) continue;
                var p = new ProgramaCompu
                {
                    Nombre = nombre.Trim(), Editor = k.GetValue("Publisher") as string ?? "",
                    Desinstalador = k.GetValue("UninstallString") as string ?? "", DesinstaladorCallado = k.GetValue("QuietUninstallString") as string ?? "",
                    MB = k.GetValue("EstimatedSize") is int kb ? kb / 1024 : 0, Carpeta = k.GetValue("InstallLocation") as string ?? "",
                    Icono = k.GetValue("DisplayIcon") as string ?? "", PorUsuario = hive == RegistryHive.CurrentUser, ClaveRegistro = id, Vista = nombreVista,
                };
                if (EsDelPrograma(p.Carpeta) || EsDelPrograma(p.Desinstalador))
                {
                    p.NoBorrar = true;
                    p.PorQueNoBorrar = "Es el programa de la tienda";
                }
                programas.Add(p);
            }
        }
        foreach (var a in Arranques())
        {
            var dueno = programas.FirstOrDefault(p => p.Carpeta.Trim() != "" && a.Comando.Contains(p.Carpeta.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (dueno == null)
                programas.Add(dueno = new ProgramaCompu { Nombre = a.Nombre, Tipo = "arranque", Carpeta = Path.GetDirectoryName(a.Comando.Trim('"')) ?? "" });
            dueno.Arranques.Add(a);
        }
        return programas;
    }

    /// <summary>Lo que encontró <see cref="Escanear"/>, en texto.</summary>
    public static string Informe()
    {
        var programas = Escanear();
        var texto = new StringBuilder($"{programas.Count} programas, {programas.Count(p => p.ArrancaSolo)} arrancan solos{Environment.NewLine}");
        foreach (var p in programas.OrderBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase))
            texto.AppendLine($"{p.Nombre} · {p.Tipo} · {p.Editor} · {p.MB} MB"
                + (p.ArrancaSolo ? " · arranca solo: " + string.Join(", ", p.Arranques.Select(a => $"{a.Nombre} ({a.Donde})")) : "")
                + (p.NoBorrar ? " · no se borra: " + p.PorQueNoBorrar : ""));
        return texto.ToString();
    }

    /// <summary>Lo que haría sacar ese programa de raíz, sin hacer nada.</summary>
    public static string SimularBorrarDeRaiz(string nombre)
    {
        var p = Escanear().FirstOrDefault(x => x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
        if (p == null) return "No está instalado";
        if (p.NoBorrar) return "No se toca: " + p.PorQueNoBorrar;
        var pasos = new List<string> { p.DesinstaladorCallado != "" ? "desinstalaría callado con " + p.DesinstaladorCallado
            : p.Desinstalador != "" ? "desinstalaría con " + p.Desinstalador : "no trae desinstalador" };
        pasos.AddRange(p.Arranques.Select(a => $"lo sacaría del arranque ({a.Donde}: {a.Nombre})"));
        if (p.Carpeta != "" && Directory.Exists(p.Carpeta)) pasos.Add("borraría la carpeta " + p.Carpeta);
        if (p.ClaveRegistro != "") pasos.Add($"borraría la clave {p.ClaveRegistro} ({p.Vista})");
        return string.Join("; ", pasos);
    }

    /// <summary>Aplica una orden (los pedidos en JSON) y contesta qué se hizo y qué falló.</summary>
    public static string AplicarADistancia(string json)
    {
        var pedidos = JsonSerializer.Deserialize<List<PedidoAdmin>>(json, Opciones) ?? [];
        var r = HacerPedidosAdmin(pedidos, Path.Combine(RespaldoCompu.Carpeta, "limpieza"), Avance, Registro);
        return $"Hechos ({r.Hechos.Count}): {string.Join(" · ", r.Hechos)}{Environment.NewLine}Fallas ({r.Fallas.Count}): {string.Join(" · ", r.Fallas)}";
    }

    /// <summary>Hace cada pedido con permisos de administrador; lo sacado del arranque queda guardado en <paramref name="datos"/>.</summary>
    public static ResultadoLimpieza HacerPedidosAdmin(IReadOnlyList<PedidoAdmin> pedidos, string datos, Action<int, string> avance, Action<string> anotar)
    {
        var r = new ResultadoLimpieza();
        for (var i = 0; i < pedidos.Count; i++)
        {
            var p = pedidos[i];
            avance(i * 100 / pedidos.Count, p.Nombre);
            try
            {
                if (p.Accion == AccionLimpieza.Desinstalar) r.Hechos.Add("Desinstalado: " + Desinstalar(p));
                else if (p.Accion == AccionLimpieza.Normalizar) r.Hechos.Add($"Ya no arranca solo: {p.Nombre} ({SacarDelArranque(p, datos)})");
                anotar($"{p.Accion} {p.Nombre}: listo");
            }
            catch (Exception ex)
            {
                r.Fallas.Add($"{p.Nombre}: {ex.Message}");
                anotar($"{p.Accion} {p.Nombre}: {ex.Message}");
            }
        }
        avance(100, "Listo");
        return r;
    }

    static string Desinstalar(PedidoAdmin p)
    {
        using var raiz = RegistryKey.OpenBaseKey(p.Vista == "usr" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
            p.Vista == "32" ? RegistryView.Registry32 : p.Vista == "64" ? RegistryView.Registry64 : RegistryView.Default);
        using var k = raiz.OpenSubKey(Uninstall + "\\" + p.Clave) ?? throw new InvalidOperationException("No está instalado");
        var comando = k.GetValue("QuietUninstallString") as string ?? "";
        if (comando == "" && k.GetValue("UninstallString") is string normal)
            // Un desinstalador MSI se vuelve callado con /X y /qn.
            comando = normal.StartsWith("MsiExec.exe", StringComparison.OrdinalIgnoreCase) ? normal.Replace("/I{", "/X{", StringComparison.OrdinalIgnoreCase) + " /qn /norestart" : normal;
        if (EsDelPrograma(k.GetValue("InstallLocation") as string) || EsDelPrograma(comando))
            throw new InvalidOperationException("Es el programa de la tienda: no se desinstala");
        if (comando == "") throw new InvalidOperationException("No trae desinstalador");
        using var proceso = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + comando + "\"") { UseShellExecute = false, CreateNoWindow = true })!;
        if (!proceso.WaitForExit(TimeSpan.FromMinutes(10))) throw new TimeoutException("El desinstalador no terminó en 10 minutos");
        return proceso.ExitCode == 0 ? p.Nombre : throw new InvalidOperationException($"El desinstalador terminó con el código {proceso.ExitCode}");
    }

    static string Archivo(string datos) => Path.Combine(datos, "arranques-guardados.json");

    /// <summary>Lo sacado del arranque que quedó guardado en <paramref name="datos"/> para poder volverlo a poner.</summary>
    public static List<ArranqueSolo> Guardados(string datos)
    {
        lock (Candado)
            return File.Exists(Archivo(datos)) ? JsonSerializer.Deserialize<List<ArranqueSolo>>(File.ReadAllText(Archivo(datos))) ?? [] : [];
    }

    static void Guardar(string datos, List<ArranqueSolo> lista)
    {
        Directory.CreateDirectory(datos);
        File.WriteAllText(Archivo(datos), JsonSerializer.Serialize(lista));
    }

    static string SacarDelArranque(PedidoAdmin p, string datos)
    {
        var (raiz, carpeta) = Lugar(p.Donde);
        var guardado = new ArranqueSolo { Nombre = p.Arranque, Donde = p.Donde };
        if (raiz != null)
        {
            using (raiz)
            using (var run = raiz.OpenSubKey(Run, true))
            {
                guardado.Comando = run?.GetValue(p.Arranque)?.ToString() ?? throw new InvalidOperationException("Ya no arranca solo");
                lock (Candado) Guardar(datos, [.. Guardados(datos), guardado]);
                run.DeleteValue(p.Arranque);
            }
        }
        else
        {
            guardado.Comando = Path.Combine(carpeta!, Path.GetFileName(p.Arranque));
            if (!File.Exists(guardado.Comando)) throw new InvalidOperationException("Ya no arranca solo");
            Directory.CreateDirectory(Path.Combine(datos, "arranques"));
            lock (Candado)
            {
                File.Move(guardado.Comando, Path.Combine(datos, "arranques", Path.GetFileName(guardado.Comando)), true);
                Guardar(datos, [.. Guardados(datos), guardado]);
            }
        }
        return p.Donde;
    }

    /// <summary>Vuelve a poner en el arranque todo lo guardado; devuelve cuántos volvieron.</summary>
    public static int DeshacerAdmin(string datos, Action<string> anotar)
    {
        lock (Candado)
        {
            var quedan = new List<ArranqueSolo>();
            var volvieron = 0;
            foreach (var a in Guardados(datos))
            {
                try
                {
                    var (raiz, _) = Lugar(a.Donde);
                    if (raiz != null)
                        using (raiz)
                        using (var run = raiz.CreateSubKey(Run))
                            run.SetValue(a.Nombre, a.Comando);
                    else
                        File.Move(Path.Combine(datos, "arranques", Path.GetFileName(a.Comando)), a.Comando, true);
                    volvieron++;
                    anotar($"Vuelve a arrancar solo: {a.Nombre} ({a.Donde})");
                }
                catch (Exception ex)
                {
                    quedan.Add(a);
                    anotar($"No se pudo volver a poner {a.Nombre}: {ex.Message}");
                }
            }
            Guardar(datos, quedan);
            return volvieron;
        }
    }
}

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VFSoporteAdmin;

/// <summary>
/// Abre programas en la sesión del usuario que está frente a la compu, desde el servicio (que corre como SYSTEM
/// en la sesión 0): como SYSTEM, o como ese usuario con sus privilegios de administrador.
/// </summary>
static class Elevado
{
    const uint TokenTodo = 0xF01FF, MaximoPermitido = 0x02000000, CrearEntornoUnicode = 0x400;
    const int Suplantacion = 2, TokenPrimario = 1, ClaseSesion = 12, ClaseVinculado = 19;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Inicio
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Proceso { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint sesion, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(nint proceso, uint acceso, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(nint token, uint acceso, nint atributos, int nivel, int tipo, out nint nuevo);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetTokenInformation(nint token, int clase, ref uint valor, int largo);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(nint token, int clase, out nint valor, int largo, out int devuelto);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out nint entorno, nint token, bool heredar);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(nint entorno);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUserW(nint token, string? aplicacion, StringBuilder linea, nint atributosProceso, nint atributosHilo,
        bool heredar, uint banderas, nint entorno, string? carpeta, ref Inicio inicio, out Proceso proceso);

    static string Falla(string que) => $"{que}: {new Win32Exception(Marshal.GetLastWin32Error()).Message}";

    /// <summary>Abre el programa como SYSTEM en la sesión del usuario (con el token del servicio, pasado a esa sesión).</summary>
    internal static string AbrirComoSistema(string exe, string args, Action<string> anotar)
    {
        var sesion = WTSGetActiveConsoleSessionId();
        if (sesion == uint.MaxValue) return "No hay nadie con la sesión iniciada";
        if (!OpenProcessToken(GetCurrentProcess(), TokenTodo, out var propio)) return Falla("No se pudo leer el permiso del servicio");
        try
        {
            if (!DuplicateTokenEx(propio, MaximoPermitido, 0, Suplantacion, TokenPrimario, out var primario)) return Falla("No se pudo copiar el permiso");
            try
            {
                return !SetTokenInformation(primario, ClaseSesion, ref sesion, sizeof(uint))
                    ? Falla("No se pudo pasar a la sesión del usuario") : Lanzar(primario, exe, args, anotar);
            }
            finally { CloseHandle(primario); }
        }
        finally { CloseHandle(propio); }
    }

    /// <summary>Abre el programa o archivo como el usuario de la sesión, con su token de administrador (el vinculado).</summary>
    internal static string AbrirComoUsuarioElevado(string ruta, string args, Action<string> anotar)
    {
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var usuario)) return Falla("No hay un usuario con la sesión iniciada");
        try
        {
            // Con el control de cuentas, el token del usuario trae vinculado el de administrador; si no trae, ya es el completo.
            var base_ = GetTokenInformation(usuario, ClaseVinculado, out var vinculado, nint.Size, out _) ? vinculado : usuario;
            try
            {
                if (!DuplicateTokenEx(base_, MaximoPermitido, 0, Suplantacion, TokenPrimario, out var primario)) return Falla("No se pudo copiar el permiso del usuario");
                try
                {
                    // Lo que no es un programa lo abre el programa que Windows tiene para ese archivo.
                    return ruta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Lanzar(primario, ruta, args, anotar)
                        : Lanzar(primario, Path.Combine(Environment.SystemDirectory, "cmd.exe"), $"/c start \"\" \"{ruta}\" {args}".TrimEnd(), anotar);
                }
                finally { CloseHandle(primario); }
            }
            finally { if (base_ != usuario) CloseHandle(base_); }
        }
        finally { CloseHandle(usuario); }
    }

    static string Lanzar(nint token, string exe, string args, Action<string> anotar)
    {
        if (!CreateEnvironmentBlock(out var entorno, token, false)) entorno = 0;
        try
        {
            var inicio = new Inicio { cb = Marshal.SizeOf<Inicio>(), lpDesktop = @"winsta0\default" };
            var linea = new StringBuilder($"\"{exe}\" {args}".TrimEnd());
            if (!CreateProcessAsUserW(token, exe, linea, 0, 0, false, CrearEntornoUnicode, entorno, Path.GetDirectoryName(exe), ref inicio, out var proceso))
                return Falla("No se pudo abrir " + Path.GetFileName(exe));
            CloseHandle(proceso.hThread);
            CloseHandle(proceso.hProcess);
            anotar($"  abierto {exe} {args} (proceso {proceso.dwProcessId})");
            return $"Listo: abierto {Path.GetFileName(exe)} (proceso {proceso.dwProcessId})";
        }
        finally { if (entorno != 0) DestroyEnvironmentBlock(entorno); }
    }
}

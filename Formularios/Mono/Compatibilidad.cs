// Mono compatibility: the few members that the files call and Mono 6.8 lacks, for the net48 builds
// that run under Mono. Mono has no per-monitor DPI, so DeviceDpi is 96 and LogicalToDeviceUnits
// returns its argument. Math.Clamp and ProcessStartInfo.ArgumentList are missing too: the list
// writes itself into Arguments, quoted the way the Windows command line reads it. Under Mono the
// process is mono itself, so ProcessPath is the program's own .exe.
global using static Mono.Compatibilidad;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class IsExternalInit { }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace Mono
{
    internal static class Compatibilidad
    {
        public static int DeviceDpi => 96;

        extension(Control control)
        {
            public int LogicalToDeviceUnits(int valor) => valor;
        }

        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode modo) => false;
        }

        extension(System.Math)
        {
            public static int Clamp(int valor, int minimo, int maximo) => valor < minimo ? minimo : valor > maximo ? maximo : valor;
            public static float Clamp(float valor, float minimo, float maximo) => valor < minimo ? minimo : valor > maximo ? maximo : valor;
        }

        static readonly ConditionalWeakTable<ProcessStartInfo, Argumentos> listas = new();

        extension(ProcessStartInfo info)
        {
            public Collection<string> ArgumentList => listas.GetValue(info, i => new Argumentos(i));
        }

        sealed class Argumentos(ProcessStartInfo info) : Collection<string>
        {
            static string Citar(string a) => a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0 ? a
                : "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "" ? "" : "\\\"")) + "\"";
            void Escribir() => info.Arguments = string.Join(" ", this.Select(Citar));
            protected override void InsertItem(int indice, string item) { base.InsertItem(indice, item); Escribir(); }
            protected override void SetItem(int indice, string item) { base.SetItem(indice, item); Escribir(); }
            protected override void RemoveItem(int indice) { base.RemoveItem(indice); Escribir(); }
            protected override void ClearItems() { base.ClearItems(); Escribir(); }
        }

        extension(Environment)
        {
            public static string ProcessPath => System.Reflection.Assembly.GetEntryAssembly()!.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension<T>(IEnumerable<T> source)
        {
            public T FirstOrDefault(Func<T, bool> predicate, T defaultValue)
            {
                foreach (var item in source)
                    if (predicate(item)) return item;
                return defaultValue;
            }
        }
    }
}

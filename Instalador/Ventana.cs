using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;

namespace Instalador
{
    /// <summary>
    /// La ventana del instalador: su botón instala el paquete del programa (embebido en el instalador)
    /// en la carpeta de destino, y la ventana muestra cada paso.
    /// </summary>
    internal sealed class Ventana : Form
    {
        readonly string destino;
        readonly TextBox pasos = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly Button instalar = new() { Text = "Instalar", Dock = DockStyle.Bottom, Height = 44 };

        public Ventana() : this(Environment.GetCommandLineArgs()) { }

        internal Ventana(string[] args)
        {
            // La carpeta que sigue a "--destino"; si no la hay, PuntoDeVenta en Program Files (x86).
            int i = Array.IndexOf(args, "--destino");
            destino = i >= 0 && i + 1 < args.Length ? args[i + 1]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PuntoDeVenta");
            Text = "Instalador";
            ClientSize = new Size(560, 360);
            Controls.Add(pasos);
            Controls.Add(instalar);
            Anotar("Se Instala En " + destino);
            instalar.Click += (_, _) =>
            {
                instalar.Enabled = false;
                // La instalación va en otro hilo, y cada línea vuelve a la ventana por BeginInvoke.
                void Mostrar(string linea) => BeginInvoke(new Action(() => Anotar(linea)));
                Task.Run(() =>
                {
                    try
                    {
                        using var paquete = typeof(Ventana).Assembly.GetManifestResourceStream("Paquete.zip")!;
                        Mostrar(Instalar(paquete, destino, Mostrar) ? "Listo. Reiniciá La Compu Para Terminar." : "Listo.");
                    }
                    catch (Exception ex) { Mostrar(Liberar.Traducir(ex, destino)); }
                });
            };
        }

        void Anotar(string linea) => pasos.AppendText(linea + Environment.NewLine);

        /// <summary>Frena el servicio y cierra lo abierto en la carpeta, baja cada archivo del paquete y vuelve a arrancar el servicio si andaba. Devuelve true si algún archivo queda para el reinicio.</summary>
        internal static bool Instalar(Stream paquete, string destino, Action<string> anotar)
        {
            using var zip = new ZipArchive(paquete, ZipArchiveMode.Read);
            bool andaba = Liberar.FrenarServicio(anotar);
            Liberar.CerrarTodo(destino, anotar);
            bool reiniciar = false;
            foreach (var entrada in zip.Entries.Where(e => e.Name != ""))
            {
                string archivo = Path.Combine(destino, entrada.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
                anotar(entrada.FullName);
                reiniciar |= Liberar.Extraer(entrada, archivo, destino, anotar, porNombre: true);
            }
            if (andaba) Liberar.ArrancarServicio();
            return reiniciar;
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PuntoDeVenta.Formularios;

/// <summary>
/// Lo que exige la empleada: <b>30 segundos</b> para reaccionar antes de que
/// se reinicie la compu.
/// <para>
/// El cartel lo pinta el <b>soporte</b> y corre en su <i>propio</i> hilo de
/// WinForms, fuera de la aplicación de la tienda, así no depende de que el
/// programa <i>ande</i>.
/// </para>
/// <para>
/// Cuando la cuenta llega a cero, el reinicio es lo último que hace: antes,
/// el soporte pide que se guarde la venta, y se reinicia igual aunque eso
/// falle.
/// </para>
/// </summary>
public static class CartelReinicio
{
    public const int Segundos = 30;

    static readonly object Candado = new();
    static int _andando;

    /// <summary>
    /// La cuenta del reinicio, en segundos. Sale <b>30</b> salvo que se la
    /// cambie; el cartel la lee mientras cuenta.
    /// </summary>
    public static int SegundosAhora = Segundos;

    public static string Empezar(Action guardarVenta)
    {
        lock (Candado)
        {
            // The exchange inside the lock lets only the first caller start a banner; any later
            // call gets this message and no second thread or countdown.
            if (Interlocked.Exchange(ref _andando, 1) == 1)
                return "Ya hay un reinicio en cuenta regresiva";
        }
        var hilo = new Thread(() =>
        {
            try
            {
                Application.Run(new Cartel(guardarVenta));
            }
            catch
            {
                // The flag goes back to 0 only when the form's loop throws, so a new countdown can
                // then be started.
                Interlocked.Exchange(ref _andando, 0);
            }
        })
        {
            // This is a foreground thread, so the process stays alive while the banner is up.
            IsBackground = false,
            Name = "Cartel del reinicio",
        };
        // Windows Forms needs an STA thread for its message loop.
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        return $"Cartel puesto: la compu se reinicia en {SegundosAhora} segundos";
    }

    public static Action? ReiniciarDePrueba;

    static void Reiniciar()
    {
        // /r = reiniciar, con una demora corta: ya se contaron los segundos del cartel.
        if (ReiniciarDePrueba != null)
        {
            // When this hook is set, it runs instead of shutdown.exe, and no real restart happens.
            ReiniciarDePrueba();
            return;
        }

        var shutdown = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
        var info = new ProcessStartInfo(shutdown)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        info.ArgumentList.Add("/r");
        info.ArgumentList.Add("/t");
        // Windows waits 5 seconds more after the banner's countdown, and shows the /c text
        // meanwhile.
        info.ArgumentList.Add("5");
        info.ArgumentList.Add("/c");
        info.ArgumentList.Add("Venta Fácil: la compu se reinicia (pedido del soporte)");
        Process.Start(info);
    }

    sealed class Cartel : Form
    {
        readonly Action _guardar;
        bool _llego;
        /// <summary>
        /// A 40 ms tick gives about 25 redraws a second, so the ring moves smoothly.
        /// </summary>
        readonly System.Windows.Forms.Timer _reloj = new() { Interval = 40 };
        readonly Stopwatch _paso = Stopwatch.StartNew();

        public Cartel(Action guardar)
        {
            _guardar = guardar;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(244, 250, 246);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.UserPaint, true);
            // Angosto y chato, centrado a lo ancho y en el tercio de arriba del
            // escritorio, para no tapar la venta en curso.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            int ancho = Math.Min(760, area.Width - 24);
            int alto = 240;
            // On a 1920×1040 work area, width is 760 and left is 580. Top is (1040−240)/3 = 266, a
            // third of the way down.
            Bounds = new Rectangle(area.Left + (area.Width - ancho) / 2,
                                   area.Top + Math.Max(0, (area.Height - alto) / 3),
                                   ancho, alto);
            _reloj.Tick += (_, _) => Avanzar();
            _reloj.Start();
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // NOACTIVATE keeps keyboard focus in the sales program while the banner sits on
                // top. TOOLWINDOW keeps it off the taskbar and out of Alt+Tab.
                cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
                return cp;
            }
        }

        void Avanzar()
        {
            Invalidate();
            // _llego stops a second save and restart if another Tick arrives while _guardar is
            // still running, for example when it pumps messages.
            if (_llego || _paso.Elapsed.TotalSeconds < SegundosAhora)
                return;
            // The flag is set and the timer stopped before _guardar runs, so the save is asked for
            // only once.
            _llego = true;
            _reloj.Stop();
            try
            {
                _guardar?.Invoke();
            }
            catch
            {
                /* se reinicia igual */
            }
            // The restart happens after the save attempt, even when the save threw.
            try
            {
                Reiniciar();
            }
            catch
            {
                /* si shutdown no anduviera, el cartel queda en "Reiniciando…" */
            }
        }

        static readonly Color Verde = Color.FromArgb(24, 150, 84);

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            var izquierda = new RectangleF(0, 0, 220, Height);
            using (var fondo = new System.Drawing.Drawing2D.LinearGradientBrush(
                       izquierda, Color.FromArgb(52, 178, 112), Color.FromArgb(17, 112, 63), 90f))
                g.FillRectangle(fondo, izquierda);

            // La cuenta sale del cronómetro, no de un contador: si el Tick se
            // atrasa, el número se corrige solo.
            double t = Math.Min(SegundosAhora, _paso.Elapsed.TotalSeconds);
            // The number is rounded up by the truncation. At t = 29.4 s, (int)t is 29, which shows
            // 1. It shows 0 only at the full count.
            int falta = Math.Max(0, SegundosAhora - (int)t);

            // El reloj: un círculo de 150 px centrado en la franja verde.
            var anillo = new RectangleF((izquierda.Width - 150f) / 2f, (Height - 150) / 2f, 150f, 150f);
            using (var fondo = new Pen(Color.FromArgb(70, 255, 255, 255), 13))
                g.DrawEllipse(fondo, anillo);
            // avance goes from 1 down to 0. At t = 15 of 30 it is 0.5, and the arc covers half the
            // ring, sweeping back from the top.
            float avance = (float)(1.0 - t / SegundosAhora);
            // The arc is skipped when almost nothing is left, so the round caps don't leave a dot
            // at the top.
            if (avance > 0.002f)
            {
                using var barra = new Pen(Color.White, 13) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                g.DrawArc(barra, anillo, -90, -360f * avance);
            }

            using var centrado = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // El número: a la medida del círculo, para que se lea lejos.
            using (var grande = new Font("Segoe UI", 70, FontStyle.Bold, GraphicsUnit.Pixel))
                g.DrawString(falta.ToString(), grande, Brushes.White, anillo, centrado);

            // Borde verde alrededor de todo el cartel.
            using (var cartel = new Pen(Verde, 3))
                g.DrawRectangle(cartel, 1.5f, 1.5f, Width - 3f, Height - 3f);

            // A la derecha: el aviso, la cuenta y dos renglones de ayuda.
            float x = izquierda.Right + 28;
            float ancho = Width - x - 20;
            using var titulo = new Font("Segoe UI", 31, FontStyle.Bold, GraphicsUnit.Pixel);
            using var linea = new Font("Segoe UI", 25, FontStyle.Bold, GraphicsUnit.Pixel);
            using var sub = new Font("Segoe UI", 19, FontStyle.Regular, GraphicsUnit.Pixel);
            using var tituloP = new SolidBrush(Color.FromArgb(28, 36, 33));
            using var lineaP = new SolidBrush(Color.FromArgb(17, 112, 63));
            using var subP = new SolidBrush(Color.FromArgb(86, 98, 92));
            // NoWrap with an ellipsis keeps each line on one row, even on a narrow screen.
            using var izq = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
            float y = 40;
            g.DrawString("La Computadora Se Va A Reiniciar", titulo, tituloP, new RectangleF(x, y, ancho, 44), izq);
            y += 56;
            g.DrawString(falta switch { 1 => "En 1 Segundo", 0 => "Reiniciando…", _ => $"En {falta} Segundos" },
                         linea, lineaP, new RectangleF(x, y, ancho, 38), izq);
            y += 52;
            g.DrawString("Guardá Lo Que Estés Haciendo.", sub, subP, new RectangleF(x, y, ancho, 28), izq);
            y += 30;
            g.DrawString("Tu Venta Queda Guardada: Vuelve A Aparecer.", sub, subP, new RectangleF(x, y, ancho, 28), izq);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reloj.Dispose();
            base.Dispose(disposing);
        }
    }
}

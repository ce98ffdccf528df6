/*
 * Implements a themed horizontal slider control that picks a whole number between Minimo and
 * Maximo in steps of 15. Mouse drags and the Left and Right arrow keys both go through the Valor
 * setter, which clamps the number, repaints the control and raises Cambio. OnPaint derives the
 * knob position from the rail rectangle and the value's fraction of the range. Its shared theme
 * colors switch on Theme.EsOscuro each time they are read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Tema;

namespace Animation;

/// <summary>Barra para elegir un valor entre Minimo y Maximo en pasos de 15, con un sol en un
/// extremo y una luna en el otro. El tramo en ambar va del lado del sol hasta el interno.</summary>
internal sealed class ValueSlider : Control
{
    /// <summary>
    /// Backing value, kept between Minimo and Maximo by the Valor setter.
    /// </summary>
    private int valor;
    /// <summary>
    /// True from a left-button press until the button is released, so mouse moves keep updating the
    /// value.
    /// </summary>
    private bool arrastrando;
    private readonly int minimo;
    private readonly int maximo;
    private readonly bool solALaIzquierda;

    public event EventHandler? Cambio;

    /// <summary>
    /// Minimo, Maximo and SolALaIzquierda are init-only, so the range and orientation are fixed
    /// once the control is built.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Minimo
    {
        get => minimo;
        init => minimo = value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Maximo
    {
        get => maximo;
        init => maximo = value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SolALaIzquierda
    {
        get => solALaIzquierda;
        init => solALaIzquierda = value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Valor
    {
        get => valor;
        set
        {
            // Math.Clamp throws if Minimo is greater than Maximo. Arrow-key steps past either end
            // stop at that end.
            int limitado = Math.Clamp(value, Minimo, Maximo);
            // Assigning the current value again neither repaints nor raises Cambio.
            if (limitado != valor)
            {
                valor = limitado;
                Invalidate();
                Cambio?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public ValueSlider()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>Riel de la barra, entre los iconos de los extremos, en device pixels.</summary>
    private RectangleF Riel
    {
        get
        {
            // The margin leaves 30 logical pixels at each end for the icons. At 144 DPI the scale
            // is 1.5, giving a 45-pixel margin and a rail 9 pixels tall centered vertically.
            float escala = DeviceDpi / 96f, margen = 30f * escala;
            return new RectangleF(margen, Height / 2f - 3f * escala, Width - 2f * margen, 6f * escala);
        }
    }

    /// <summary>
    /// Guards against division by zero when the range is empty. For example, with 0..120 and a
    /// value of 30 the result is 0.25.
    /// </summary>
    private float Fraccion => Maximo == Minimo ? 0f : (float)(valor - Minimo) / (Maximo - Minimo);

    private static bool Oscuro => Theme.EsOscuro;
    /// <summary>
    /// Each color is evaluated on every read, so repainting after a theme change picks up the new
    /// palette.
    /// </summary>
    public static Color Lavanda => Oscuro ? Color.FromArgb(196, 202, 255) : Color.FromArgb(0x53, 0x4A, 0xB7);
    public static Color LavandaFondo => Oscuro ? Color.FromArgb(37, 40, 74) : Color.FromArgb(0xEE, 0xED, 0xFE);
    public static Color LavandaTitulo => Oscuro ? Color.FromArgb(144, 151, 216) : Color.FromArgb(0x7F, 0x77, 0xDD);
    public static Color Ambar => Oscuro ? Color.FromArgb(245, 194, 107) : Color.FromArgb(0xEF, 0x9F, 0x27);
    public static Color AmbarTexto => Oscuro ? Ambar : Color.FromArgb(0x85, 0x4F, 0x0B);
    public static Color AmbarFondo => Oscuro ? Color.FromArgb(58, 46, 20) : Color.FromArgb(0xFA, 0xEE, 0xDA);
    public static Color AmbarTitulo => Oscuro ? Color.FromArgb(201, 168, 106) : Color.FromArgb(0xBA, 0x75, 0x17);
    public static Color Verde => Oscuro ? Color.FromArgb(111, 226, 154) : Color.FromArgb(15, 110, 60);
    public static Color VerdeFondo => Oscuro ? Color.FromArgb(23, 58, 38) : Color.FromArgb(0xE1, 0xF5, 0xEA);
    public static Color VerdeTitulo => Oscuro ? Color.FromArgb(127, 191, 152) : Color.FromArgb(29, 158, 98);
    public static Color Apagado => Oscuro ? Color.FromArgb(34, 38, 46) : Color.FromArgb(226, 228, 232);

    protected override void OnPaint(PaintEventArgs args)
    {
        Graphics graphics = args.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF riel = Riel;
        float fraccion = Fraccion, escala = DeviceDpi / 96f;
        float radio = riel.Height / 2;

        using (var pista = GraphicsPaths.RoundedRect(riel, radio))
        using (var fondo = new SolidBrush(Apagado))
            graphics.FillPath(fondo, pista);

        // Knob center on the rail. Fraccion 0 puts it at the rail's left end whichever side the
        // sun is on.
        float cx = riel.Left + riel.Width * fraccion;
        // The amber stretch runs from the sun's end of the rail to the knob.
        RectangleF tramo = SolALaIzquierda
            ? RectangleF.FromLTRB(riel.Left, riel.Top, cx, riel.Bottom)
            : RectangleF.FromLTRB(cx, riel.Top, riel.Right, riel.Bottom);
        // Skipped when a pixel or less wide, so no near-empty rounded shape is filled.
        if (tramo.Width > 1f)
            using (var pintura = GraphicsPaths.RoundedRect(tramo, radio))
            using (var brocha = new SolidBrush(Ambar))
                graphics.FillPath(brocha, pintura);

        float cy = Height / 2f;
        using (var sol = new SolidBrush(Ambar))
        {
            // The sun is drawn 13 logical pixels from its edge, inside the rail margin. The moon
            // goes at the opposite end.
            float xSol = SolALaIzquierda ? 13f * escala : Width - 13f * escala;
            graphics.FillEllipse(sol, xSol - 6f * escala, cy - 6f * escala, 12f * escala,
                12f * escala);
        }

        DrawCrescent(graphics, SolALaIzquierda ? Width - 13f * escala : 13f * escala, cy, 7f * escala);

        float r = 8.5f * escala;
        // The knob turns gray while the control is disabled.
        using (var interior = new SolidBrush(Enabled ? Ambar : Color.FromArgb(70, 74, 82)))
            graphics.FillEllipse(interior, cx - r, cy - r, 2f * r, 2f * r);

        // A translucent ring marks keyboard focus. The focus handlers invalidate the control so it
        // appears and disappears.
        if (Focused)
            using (var aureola = new Pen(Color.FromArgb(120, 255, 255, 255), 1.2f * escala))
                graphics.DrawEllipse(aureola, cx - r, cy - r, 2f * r, 2f * r);
    }

    /// <summary>Un sol en ambar: disco central y ocho rayos.</summary>
    private static void DrawSun(Graphics g, float cx, float cy, float radio, float escala)
    {
        using (var brocha = new SolidBrush(Ambar))
        {
            g.FillEllipse(brocha, cx - radio * 0.6f, cy - radio * 0.6f, radio * 1.2f, radio * 1.2f);
            using (var rayo = new Pen(Ambar, 1.6f * escala) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            for (int i = 0; i < 8; i++)
            {
                double angulo = i * Math.PI / 4;
                g.DrawLine(rayo,
                    cx + (float)Math.Cos(angulo) * radio * 0.95f, cy + (float)Math.Sin(angulo) * radio * 0.95f,
                    cx + (float)Math.Cos(angulo) * radio * 1.4f, cy + (float)Math.Sin(angulo) * radio * 1.4f);
            }
        }
    }

    /// <summary>Una luna menguante en lavanda: un circulo al que se le quita otro desplazado.</summary>
    internal static void DrawCrescent(Graphics g, float cx, float cy, float radio)
    {
        using (var luna = new GraphicsPath())
        {
            luna.AddEllipse(cx - radio, cy - radio, 2f * radio, 2f * radio);
            using (var sombra = new GraphicsPath())
            {
                // The shadow circle is centered 0.65 radius to the right of and 0.15 radius above
                // the moon. Subtracting it leaves a crescent lit on the left.
                sombra.AddEllipse(cx - radio * 0.35f, cy - radio * 1.15f, 2f * radio, 2f * radio);
                using (var menguante = new Region(luna))
                {
                    menguante.Exclude(sombra);
                    using (var brocha = new SolidBrush(Lavanda))
                        g.FillRegion(brocha, menguante);
                }
            }
        }
    }

    private void SetFromPosition(int x)
    {
        RectangleF riel = Riel;
        // Positions left or right of the rail clamp to the ends of the range.
        float fraccion = Math.Clamp((x - riel.Left) / riel.Width, 0f, 1f);
        // The offset from Minimo is rounded to a multiple of 15. With 0..100 and the pointer at
        // the far right, 100/15 = 6.67 rounds to 7, giving 105, which the setter clamps to 100.
        Valor = Minimo + (int)Math.Round(fraccion * (Maximo - Minimo) / 15d) * 15;
    }

    protected override void OnMouseDown(MouseEventArgs args)
    {
        base.OnMouseDown(args);
        if (args.Button == MouseButtons.Left && Enabled)
        {
            // Taking focus lets the arrow keys work right after a click.
            Focus();
            arrastrando = true;
            SetFromPosition(args.X);
        }
    }

    protected override void OnMouseMove(MouseEventArgs args)
    {
        base.OnMouseMove(args);
        if (arrastrando) SetFromPosition(args.X);
    }

    protected override void OnMouseUp(MouseEventArgs args)
    {
        base.OnMouseUp(args);
        arrastrando = false;
    }

    /// <summary>
    /// Without this, Left and Right would move focus between controls instead of reaching
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys tecla) =>
        tecla is Keys.Left or Keys.Right || base.IsInputKey(tecla);

    protected override void OnKeyDown(KeyEventArgs args)
    {
        base.OnKeyDown(args);
        if (args.KeyCode == Keys.Left)
        {
            Valor -= 15;
            args.Handled = true;
        }
        else if (args.KeyCode == Keys.Right)
        {
            Valor += 15;
            args.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs args)
    {
        base.OnGotFocus(args);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs args)
    {
        base.OnLostFocus(args);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs args)
    {
        base.OnEnabledChanged(args);
        Invalidate();
    }
}

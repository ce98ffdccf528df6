using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scenes
{
    /// <summary>
    /// Guided-tour scene over a mock home screen drawn on a 720-wide canvas. Each of the eight
    /// steps pairs a highlight rectangle with a caption, and every step redraws the whole screen.
    /// </summary>
    internal static class HomeScene
    {
        /// <summary>
        /// Built on the first GetItems call. Later calls return the same list.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<MenuItem> items;
        public static System.Collections.Generic.IReadOnlyList<MenuItem> GetItems()
        {
            // Every step shares this single painter, so each highlight lands on the same drawing.
            System.Action<System.Drawing.Graphics> paint = layout.Painter(new System.Action<System.Drawing.Graphics>(PaintScene));
            // Tuple order is title, highlight rectangle, caption, painter. Rectangles use
            // PaintScene's coordinates. For example, the second step (26,78,335x210) encloses the
            // left panel drawn at 32..355 across and 82..263 down.
            return items ?? (items = Tour.Build(Formatting.Strings.aLA(), new System.ValueTuple<string, System.Drawing.RectangleF, string, System.Action<System.Drawing.Graphics>>[] {
                (Formatting.Strings.amc(), layout.Rect(x: 20f, y: 18f, w: 680f, h: 64f), Formatting.Strings.amD(), paint), (Formatting.Strings.amd(),
                layout.Rect(x: 26f, y: 78f, w: 335f, h: 210f), Formatting.Strings.amE(), paint), (Formatting.Strings.ame(), layout.Rect(x: 359f,
                y: 78f, w: 335f, h: 210f), Formatting.Strings.amF(), paint), (Formatting.Strings.amf(), layout.Rect(x: 26f, y: 284f, w: 670f, h: 128f),
                Formatting.Strings.amG(), paint), (Formatting.Strings.amg(), layout.Rect(x: 26f, y: 416f, w: 470f, h: 54f), Formatting.Strings.amH(), paint), (Formatting.Strings.amh()
                , layout.Rect(x: 14f, y: 480f, w: 692f, h: 132f), Formatting.Strings.amI(), paint), (Formatting.Strings.ami(), layout.Rect(x: 556f, y: 524f, w: 144f, h: 76f),
                Formatting.Strings.amJ(), paint), (Formatting.Strings.JB(), layout.Rect(x: 10f, y: 616f, w: 700f, h: 58f), Formatting.Strings.amj(), paint)
            }, gapMs: 380f));
        }
        /// <summary>
        /// Coordinates are absolute within a 720x684 canvas. Later shapes paint over earlier ones,
        /// so the order of calls sets what stays visible.
        /// </summary>
        private static void PaintScene(System.Drawing.Graphics g)
        {
            System.Drawing.Color brandColor = global::Animation.Brand.Color;
            Panels.Box(g, x: 0f, y: 0f, w: 720f, h: 684f, r: 10f, relleno: global::Tema.Theme.Superficie, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            // The 5 px brand strip is drawn after the base panel so it stays on top.
            using (System.Drawing.SolidBrush brandBrush = new System.Drawing.SolidBrush(brandColor)) g.FillRectangle(brandBrush, x: 0f, y: 0f, width: 720f, height: 5f);
            Panels.Box(g, x: 16f, y: 16f, w: 688f, h: 460f, r: 14f, relleno: Panels.Card, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            Panels.Label(g, Formatting.Strings.amK(), x: 32f, y: 40f, tam: 19f, color: Panels.Tx, negrita: true, alinea: System.Drawing.StringAlignment.Near);
            Panels.Label(g, Formatting.Strings.amk(), x: 32f, y: 66f, tam: 12f, color: Panels.Su, negrita: false, alinea: System.Drawing.StringAlignment.Near);
            System.Drawing.Color panelColor = global::Tema.Theme.Mix(global::Tema.Theme.Superficie, System.Drawing.Color.Black, 0.25f);
            Panels.Box(g, x: 32f, y: 82f, w: 323f, h: 181f, r: 10f, relleno: panelColor, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            Panels.Box(g, x: 365f, y: 82f, w: 323f, h: 181f, r: 10f, relleno: panelColor, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            // The head, hair and shoulders are centred on x=193. The hair pie spans 163..223 and
            // the shoulder curves span 143..243.
            Badges.Dot(g, cx: 193f, cy: 150f, r: 30f, relleno: System.Drawing.Color.FromArgb(242, 201, 165));
            using (System.Drawing.SolidBrush hairBrush = new System.Drawing.SolidBrush(color: System.Drawing.Color.FromArgb(107, 66,
                38))) g.FillPie(brush: hairBrush, x: 163f, y: 118f, width: 60f, height: 50f, startAngle: 180f, sweepAngle: 180f);
            using (System.Drawing.Drawing2D.GraphicsPath shoulders = new System.Drawing.Drawing2D.GraphicsPath()) { shoulders.AddBezier(143f, 263f, 143f, 205f, 165f, 186f,
                193f, 186f); shoulders.AddBezier(193f, 186f, 221f, 186f, 243f, 205f, 243f, 263f);
            shoulders.CloseFigure(); using (System.Drawing.SolidBrush shoulderBrush = new System.Drawing.SolidBrush(color: System.Drawing.Color.FromArgb(55, 138,
                221))) g.FillPath(brush: shoulderBrush, path: shoulders); }
            // Three mock rows sit 24 px apart (y 112, 136, 160). The first row is filled again
            // afterwards with a red tint at alpha 120. That fill must come after the loop or the
            // plain fill would cover it.
            Panels.Box(g, x: 400f, y: 98f, w: 253f, h: 150f, r: 6f, relleno: global::Tema.Theme.Mix(color1: Panels.Fondo, color2: System.Drawing.Color.White,
                amt: 0.06f), contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f); for (int i = 0; i < 3; i++) { Panels.Box(g, x: 412f,
            y: 112f + (i * 24f), w: 150f, h: 14f, r: 4f, relleno: Panels.Hondo, contorno: default(System.Nullable<System.Drawing.Color>),
                contornoGrosor: 1.5f); Panels.Box(g, x: 590f, y: 112f + (i * 24f), w: 50f, h: 14f, r: 4f, relleno: Panels.Hondo, contorno: default(System.Nullable<System.Drawing.Color>),
                    contornoGrosor: 1.5f); }; Panels.Box(g, x: 412f, y: 112f, w: 150f, h: 14f, r: 4f,
                relleno: ColorHelper.WithAlpha(color: global::Tema.Theme.RojoBoton, alpha: 120), contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            Panels.Box(g, x: 560f, y: 210f, w: 80f, h: 26f, r: 8f, relleno: global::Tema.Theme.VerdeBoton, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            // These labels reuse the titles of the second and third steps, so text and caption
            // stay matched.
            Panels.Label(g, Formatting.Strings.amd(), x: 32f, y: 276f, tam: 12f, color: Panels.Su, negrita: false, alinea: System.Drawing.StringAlignment.Near);
            Panels.Label(g, Formatting.Strings.ame(), x: 365f, y: 276f, tam: 12f, color: Panels.Su, negrita: false, alinea: System.Drawing.StringAlignment.Near);
            Panels.Label(g, Formatting.Strings.amf(), x: 32f, y: 303f, tam: 13f, color: Panels.Tx, negrita: true, alinea: System.Drawing.StringAlignment.Near);
            string[] bullets = new string[] { Formatting.Strings.amL(), Formatting.Strings.aml(), Formatting.Strings.amM() };
            // Bullets are 21 px apart from y=330. The dot sits at x=38 and the text at x=48.
            for (int i = 0; i < bullets.Length; i++) { Badges.Dot(g, cx: 38f, cy: 330f + (i * 21f), r: 4f, relleno: System.Drawing.Color.FromArgb(234,
                170, 0)); Panels.Label(g, bullets[i], x: 48f, y: 330f + (i * 21f), tam: 12f, color: Panels.Tx, negrita: false, alinea: System.Drawing.StringAlignment.Near); };
            Panels.Button(g, x: 32f, y: 422f, w: 200f, h: 40f, color: System.Drawing.Color.FromArgb(70, 160,
                230), texto: Formatting.Strings.amm(), blanco: false, grosor: 12f); Panels.Button(g, x: 242f, y: 422f, w: 250f, h: 40f, color: System.Drawing.Color.FromArgb(232, 164,
                    23), texto: Formatting.Strings.amN(), blanco: false, grosor: 12f); Panels.Label(g, Formatting.Strings.amh(), x: 16f, y: 499f, tam: 14f,
                        color: Panels.Tx, negrita: true, alinea: System.Drawing.StringAlignment.Near);
            Panels.Box(g, x: 16f, y: 516f, w: 688f, h: 88f, r: 12f, relleno: Panels.Card, contorno: default(System.Nullable<System.Drawing.Color>),
                contornoGrosor: 1.5f); Panels.Label(g, Formatting.Strings.PF(), x: 32f, y: 540f, tam: 13f, color: Panels.Tx, negrita: true,
                    alinea: System.Drawing.StringAlignment.Near); System.ValueTuple<string, string, System.Drawing.Color>[] stats = new[] {
                     (Formatting.Strings.amn(), Formatting.Strings.mQ(), System.Drawing.Color.FromArgb(55, 138, 221)),
                     (Formatting.Strings.amO(), Formatting.Strings.amo(), System.Drawing.Color.FromArgb(110, 118, 130)),
                     (Formatting.Strings.Jm(), Formatting.Strings.iW(), System.Drawing.Color.FromArgb(29, 158, 117)) };
            // Stat cards are 160 wide on a 172 px pitch, leaving 12 px gaps. Text is centred at
            // left+80, the card's middle. The bound of 3 must match the length of stats. The final
            // green bar (y 624..668) lies inside the last step's rectangle (616..674).
            for (int i = 0; i < 3; i++) { float left = 32f + (i * 172f); Panels.Box(g, x: left, y: 556f, w: 160f, h: 40f,
                r: 8f, relleno: ColorHelper.WithAlpha(color: stats[i].Item3, alpha: 45), contorno: default(System.Nullable<System.Drawing.Color>),
                contornoGrosor: 1.5f); Panels.Label(g, stats[i].Item1, x: left + 80f, y: 567f, tam: 10f, color: Panels.Su, negrita: false,
                    alinea: System.Drawing.StringAlignment.Center); Panels.Label(g, stats[i].Item2, x: left + 80f, y: 585f, tam: 13f, color: Panels.Tx,
                        negrita: true, alinea: System.Drawing.StringAlignment.Center); }; Panels.Button(g, x: 562f, y: 542f, w: 130f, h: 40f, color: brandColor, texto: Formatting.Strings.ami(),
                            blanco: true, grosor: 13f); Panels.Button(g, x: 16f, y: 624f, w: 688f, h: 44f, color: global::Tema.Theme.VerdeBoton, texto: Formatting.Strings.JB(), blanco: true, grosor: 15f);
        }
        /// <summary>
        /// The width of 720 matches the canvas width PaintScene draws on.
        /// </summary>
        private static readonly Layout layout = new Layout(ancho: 720f, scrollBarras: 100f, padding: 0f, gap: 400f);
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scenes
{
    /// <summary>
    /// Guided-tour scene over a mock list screen drawn on a 1400-wide canvas, with six highlighted
    /// steps.
    /// </summary>
    internal static class StatusScene
    {
        /// <summary>
        /// Built on the first GetRows call. Later calls return the same list.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<MenuItem> rows;
        public static System.Collections.Generic.IReadOnlyList<MenuItem> GetRows()
        {
            System.Action<System.Drawing.Graphics> paint = layout.Painter(new System.Action<System.Drawing.Graphics>(PaintScene));
            // Rectangles match PaintRow's columns. The fourth step (1046..1232) encloses the
            // progress bars at 1057..1217. The fifth (1236..1356) encloses the badges, which span
            // 1241..1345 at radius 15. The last encloses the green pill drawn at 570,694.
            return rows ?? (rows = Tour.Build(Formatting.Strings.amr(), new System.ValueTuple<string, System.Drawing.RectangleF, string, System.Action<System.Drawing.Graphics>>[] {
                (Formatting.Strings.amS(), layout.Rect(x: 18f, y: 78f, w: 790f, h: 40f), Formatting.Strings.ams(), paint), (Formatting.Strings.amT(), layout.Rect(x: 30f, y: 140f,
                w: 50f, h: 512f), Formatting.Strings.amt(), paint), (Formatting.Strings.nO(), layout.Rect(x: 74f, y: 140f, w: 380f, h: 512f), Formatting.Strings.amU(), paint),
                (Formatting.Strings.amu(), layout.Rect(x: 1046f, y: 140f, w: 186f, h: 512f), Formatting.Strings.amV(), paint), (Formatting.Strings.amv(), layout.Rect(x: 1236f, y: 140f,
                w: 120f, h: 512f), Formatting.Strings.amW(), paint), (Formatting.Strings.amw(), layout.Rect(x: 560f, y: 684f, w: 280f, h: 60f), Formatting.Strings.amX(), paint)
            }, gapMs: 380f));
        }
        private static void PaintScene(System.Drawing.Graphics g)
        {
            // PaintTopBar must run first because it fills the whole canvas. Rows are 64 px apart
            // from y=145, and the eighth ends at 593+55=648, inside the 140..652 band of the
            // steps. The scrollbar thumb is 230 of the 512 px track.
            PaintTopBar(g, Formatting.Strings.amx(), badgeWidth: 176f); Panels.Label(g, Formatting.Strings.amS(), x: 28f, y: 97f, tam: 15f, color: Panels.Tx, negrita: true,
                alinea: System.Drawing.StringAlignment.Near); Panels.Label(g, Formatting.Strings.amY(), x: 232f, y: 97f, tam: 12f, color: Panels.Su, negrita: false,
                    alinea: System.Drawing.StringAlignment.Near); PaintRow(g, y: 145f, seleccionado: true, icono: Formatting.Strings.xz(), descripcion: Formatting.Strings.amy(),
                        posicion: 0, total: 10, minAtendidos: 10); PaintRow(g, y: 209f, seleccionado: true, icono: Formatting.Strings.amZ(), descripcion: Formatting.Strings.amz(),
                            posicion: 0, total: 10, minAtendidos: 10); PaintRow(g, y: 273f, seleccionado: false, icono: Formatting.Strings.mX(), descripcion: Formatting.Strings.amy(),
                                posicion: 1, total: 10, minAtendidos: 9); PaintRow(g, y: 337f, seleccionado: true, icono: Formatting.Strings.xv(), descripcion: Formatting.Strings.VT(),
                                    posicion: 2, total: 10, minAtendidos: 8); PaintRow(g, y: 401f, seleccionado: false, icono: Formatting.Strings.YA(), descripcion: Formatting.Strings.amy(),
                                        posicion: 2, total: 10, minAtendidos: 8); PaintRow(g, y: 465f, seleccionado: false, icono: Formatting.Strings.YB(), descripcion: Formatting.Strings.amy(),
                                            posicion: 3, total: 10, minAtendidos: 7); PaintRow(g, y: 529f, seleccionado: false, icono: Formatting.Strings.xY(), descripcion: Formatting.Strings.amy(),
                                                posicion: 3, total: 10, minAtendidos: 7); PaintRow(g, y: 593f, seleccionado: false, icono: Formatting.Strings.YC(), descripcion: Formatting.Strings.amy(),
                                                    posicion: 10, total: 20, minAtendidos: 10); Panels.Box(g, x: 1362f, y: 140f, w: 6f, h: 512f, r: 3f, relleno: Panels.Hondo, contorno: default(System.Nullable<System.Drawing.Color>),
                                                        contornoGrosor: 1.5f); Panels.Box(g, x: 1362f, y: 140f, w: 6f, h: 230f, r: 3f, relleno: global::Tema.Theme.Mix(color1: Panels.Hondo, color2: Panels.Tx, amt: 0.35f),
                                                            contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f); Panels.Box(g, x: 570f, y: 694f, w: 260f, h: 42f, r: 21f, relleno: global::Tema.Theme.VerdeBoton,
                                                                contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f); Panels.Label(g, Formatting.Strings.aNA(), x: 700f, y: 715f, tam: 14f,
                                                                    color: System.Drawing.Color.White, negrita: true, alinea: System.Drawing.StringAlignment.Center);
        }
        /// <summary>
        /// Fills the full 1400x760 background before the bar, so anything drawn earlier is covered.
        /// The title is centred on the badge: with badgeWidth 176 its centre is 214+88=302.
        /// </summary>
        internal static void PaintTopBar(System.Drawing.Graphics g, string title, float badgeWidth) { Panels.Box(g, x: 0f, y: 0f, w: 1400f, h: 760f,
            r: 10f, relleno: Panels.Fondo, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            using (System.Drawing.SolidBrush barBrush = new System.Drawing.SolidBrush(color: global::Tema.Theme.Mix(Panels.Fondo,
                System.Drawing.Color.Black, 0.25f))) g.FillRectangle(brush: barBrush, x: 0f, y: 0f, width: 1400f, height: 64f);
            Panels.Box(g, x: 40f, y: 13f, w: 148f, h: 38f, r: 19f, relleno: global::Tema.Theme.VerdeBoton, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            Panels.Label(g, Formatting.Strings.aaE(), x: 114f, y: 32f, tam: 14f, color: System.Drawing.Color.White, negrita: true,
                alinea: System.Drawing.StringAlignment.Center); Panels.Box(g, x: 214f, y: 18f, w: badgeWidth, h: 30f, r: 15f,
                    relleno: System.Drawing.Color.FromArgb(255, 194, 26), contorno: default(System.Nullable<System.Drawing.Color>),
                    contornoGrosor: 1.5f); Panels.Label(g, title, x: 214f + (badgeWidth / 2f), y: 33f, tam: 13f, color: System.Drawing.Color.FromArgb(43,
                        32, 0), negrita: true, alinea: System.Drawing.StringAlignment.Center); }
        /// <summary>
        /// Graphics state is saved and restored in finally, so any change the drawer makes is
        /// undone even if it throws. Coordinates are truncated to int: 79.9 becomes 79.
        /// </summary>
        internal static void PaintAvatar(System.Drawing.Graphics g, float x, float y, float size, string text)
        {
            System.Drawing.Drawing2D.GraphicsState state = g.Save(); try { global::Dashboard.Widgets.ImageDrawer.DrawAvatar(g, new System.Drawing.Rectangle(
                x: (int)x, y: (int)y, width: (int)size, height: (int)size), anguloDeg: 9f, texto: text); } finally { g.Restore(state); };
        }
        private static readonly Layout layout = new Layout(ancho: 1400f, scrollBarras: 0f, padding: 0f, gap: 600f);
        private static readonly System.Drawing.Color progressRed = System.Drawing.Color.FromArgb(224, 72, 72);
        private static readonly System.Drawing.Color badgeGreen = System.Drawing.Color.FromArgb(40, 182, 92);
        /// <summary>
        /// One 55 px row. Progress width is max(8, 160*posicion/max(1,total)): 2 of 10 gives 32, 10
        /// of 20 gives 80, and 0 still shows 8 px. A total of 0 is treated as 1, so there is no
        /// division by zero.
        /// </summary>
        private static void PaintRow(System.Drawing.Graphics g, float y, bool seleccionado, string icono, string descripcion, int posicion, int total, int minAtendidos)
        {
            // A selected row gets a filled box with a mark. An unselected row gets an outlined box
            // with a 2 px Hondo border.
            Panels.Box(g, x: 28f, y: y, w: 1328f, h: 55f, r: 12f, relleno: seleccionado ? global::Tema.Theme.Mix(color1:
                global::Tema.Theme.Superficie, color2: global::Tema.Palette.AzulElegido, amt: 0.1f) : global::Tema.Theme.Superficie, contorno: default(System.Nullable<System.Drawing.Color>),
                contornoGrosor: 1.5f); Panels.Box(g, x: 40f, y: y + 14f, w: 27f, h: 27f, r: 7f, relleno: seleccionado ? global::Tema.Palette.AzulElegido : Panels.Card,
                    contorno: seleccionado ? default(System.Nullable<System.Drawing.Color>) : Panels.Hondo, contornoGrosor: 2f); if (seleccionado) { Panels.Label(g, Formatting.Strings.ip(), x: 53.5f, y: y + 27.5f, tam: 16f, color: System.Drawing.Color.White,
                        negrita: true, alinea: System.Drawing.StringAlignment.Center); }; PaintAvatar(g, 79f, y + 7f, 40f, icono); Panels.Label(g, icono,
                        x: 130f, y: y + 19f, tam: 13f, color: Panels.Tx, negrita: true, alinea: System.Drawing.StringAlignment.Near); Panels.Label(g, descripcion, x: 130f, y: y + 37f,
                        tam: 11f, color: Panels.Su, negrita: false, alinea: System.Drawing.StringAlignment.Near); Panels.Box(g, x: 1057f, y: y + 16f, w: 160f, h: 8f, r: 4f, relleno: Panels.Hondo,
                        contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f); Panels.Box(g, x: 1057f, y: y + 16f, w: System.Math.Max(val1: 8f,
                        val2: 160f * posicion /
                        System.Math.Max(1, total)), h: 8f, r: 4f, relleno: progressRed, contorno: default(System.Nullable<System.Drawing.Color>), contornoGrosor: 1.5f);
            // The label reads posicion then total, joined by the two fixed strings. The count is
            // drawn in Tx only when the row is selected.
            Panels.Label(g,
                Formatting.Strings.aNa() + posicion.ToString() + Formatting.Strings.aNB() + total.ToString(), x: 1057f, y: y + 35f, tam: 11f, color: Panels.Su, negrita: false,
                alinea: System.Drawing.StringAlignment.Near); Badges.Dot(g, cx: 1256f, cy: y + 27.5f, r: 15f, relleno: progressRed); Panels.Label(g, Formatting.Strings.hg(), x: 1256f,
                y: y + 27.5f, tam: 17f, color: System.Drawing.Color.White, negrita: true, alinea: System.Drawing.StringAlignment.Center); Panels.Label(g, minAtendidos.ToString(),
                    x: 1294f, y: y + 27.5f, tam: 15f, color: seleccionado ? Panels.Tx : Panels.Su, negrita: true, alinea: System.Drawing.StringAlignment.Center); Badges.Dot(g, cx: 1330f, cy: y + 27.5f, r: 15f, relleno: badgeGreen);
            Panels.Label(g, Formatting.Strings.fZ(), x: 1330f, y: y + 27.5f, tam: 17f, color: System.Drawing.Color.White, negrita: true, alinea: System.Drawing.StringAlignment.Center);
        }
    }
}

/*
 * A flat button that paints itself as a yes/no card: a rounded outline in the given color with a
 * tinted fill, a small pill in the top-left corner holding the key text, a filled circle with a
 * white check or cross, and the label centered below it. Hovering sets a flag and repaints, so the
 * fill tint rises from 16% to 26% of the color. All sizes are logical pixels multiplied by
 * DeviceDpi/96.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Tema;
namespace Animation
{
    // ══════════════════════════════ BOTÓN DE DECISIÓN ══════════════════════════════
    // Una tarjeta con un ícono de sí o de no y el texto debajo. La tecla va en una píldora propia,
    // así no pisa el título.
    sealed class KeyHintButton : Button
    {
        readonly Color colorBase;
        readonly bool si;
        readonly string tecla;
        bool encima;
        /// <summary>
        /// Each of the two prefixes is checked in turn against the text with leading spaces
        /// removed, ignoring case, so text that carries both prefixes one after the other loses
        /// both.
        /// </summary>
        public KeyHintButton(string texto, Color color, bool si, string tecla)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand; Font = Theme.Font(12.5f);
            // Se quita el prefijo heredado del texto, sin distinguir mayúsculas.
            foreach (string viejo in new[] { Formatting.Strings.Bgk(), Formatting.Strings.BgL() })
                if (texto.TrimStart().StartsWith(viejo, StringComparison.OrdinalIgnoreCase))
                    texto = texto.TrimStart().Substring(viejo.Length);
            // The final Trim drops the space left between a removed prefix and the label.
            Text = texto.Trim();
            colorBase=color;
            this.si=si; this.tecla=tecla;
        }
        /// <summary>
        /// Invalidate is needed because the tint depends on encima, which only OnPaint reads.
        /// </summary>
        protected override void OnMouseEnter(EventArgs args) { encima = true; Invalidate(); base.OnMouseEnter(args); }
        protected override void OnMouseLeave(EventArgs args) { encima = false; Invalidate(); base.OnMouseLeave(args); }
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Below 10 px the inset rectangles would be too small or negative, so nothing is
            // drawn.
            if (Width < 10 || Height < 10) return;
            Graphics g=pe.Graphics;
            // With a transparent BackColor, this paints the parent's background first, so earlier
            // frames don't show through.
            InvokePaintBackground(this,pe);
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // At 144 DPI, escala is 1.5 and the border pen is 3.75 px wide.
            float escala=DeviceDpi/96f;
            float grosor=2.5f * escala;
            // The rectangle is inset by half the pen width so the whole stroke stays inside the
            // client area.
            RectangleF borde=new(grosor/2,grosor/2,Width - grosor - 1,Height - grosor - 1);
            using(GraphicsPath contorno=GraphicsPaths.RoundedRect(borde,20 * escala))
            { 
                using(var relleno=new SolidBrush(Theme.Mix(Theme.Superficie,colorBase,encima ? .26f: .16f))) 
                    g.FillPath(relleno,contorno);
                using(Pen trazoBorde=new(colorBase,grosor))
                    g.DrawPath(trazoBorde,contorno); 
            }
            // La tecla, en una píldora propia
            using(Font fuenteTecla=Theme.Font(7.5f))
            {
                // The text is measured with NoPadding so the pill fits tightly: measured width
                // plus 12 and height plus 4, in logical px.
                Size medida=TextRenderer.MeasureText(g,tecla,fuenteTecla,Size.Empty,
                                                 TextFormatFlags.NoPadding);
                RectangleF pildora = new(borde.X + 12*escala, borde.Y +10 * escala,medida.Width +12 * escala,medida.Height +4 * escala);
                using(GraphicsPath contornoPildora=GraphicsPaths.RoundedRect(pildora,6 * escala))
                {
                    using(Pen trazoPildora=new(Theme.Mix(colorBase,Color.White,.75f),1.3f * escala))
                        g.DrawPath(trazoPildora,contornoPildora);
                }   
                TextRenderer.DrawText(g,tecla,fuenteTecla,Rectangle.Round(pildora),Theme.Mix(colorBase,Color.White,.8f),
                                      TextFormatFlags.HorizontalCenter
                                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Ícono relleno y, debajo, el título.
            float lado=50 * escala;
            // The 50 px circle is centered horizontally and sits 22 px below the top of the
            // border.
            RectangleF circulo = new((Width-lado )/ 2,borde.Y +22 * escala,lado,lado);
            using(SolidBrush rellenoIcono=new(colorBase))
                g.FillEllipse(rellenoIcono,circulo);
            // Los trazos del ícono son gruesos y redondos de punta y de unión.
            var pluma = new Pen(Color.White,4.2f * escala);
            pluma.StartCap = pluma.EndCap = LineCap.Round;
            pluma.LineJoin = LineJoin.Round;
            // The using block takes ownership of pluma and disposes it.
            using(Pen trazo=pluma)
            {
                // The marks span 20% of the circle's side on each side of the center, which is 10
                // px at 96 DPI.
                float cx=circulo.X+lado / 2,cy=circulo.Y + lado/2,radio=lado * .2f;
                if(si)
                    g.DrawLines(trazo, [new PointF(cx - radio*1.05f,cy+radio*.05f),new PointF(cx-radio*.3f,cy+radio * .8f),
                                          new PointF(cx+radio * 1.1f,cy-radio*.75f)]);
                else
                {
                    g.DrawLine(trazo,cx-radio,cy-radio,cx+radio,cy+radio);
                    g.DrawLine(trazo,cx+radio,cy-radio,cx-radio,cy+radio);
                }
            }
            // El texto del botón se acomoda al alto que queda debajo del ícono.
            Rectangle zonaTexto=new((int)(borde.X+8 * escala),   (int)(circulo.Bottom+8 * escala),(int)(borde.Width-16 * escala),
                             (int)(borde.Bottom-circulo.Bottom-14 * escala));
            // The text area begins 8 px below the circle, is inset 8 px on each side and ends 14
            // px above the border. Long labels wrap and are cut with an ellipsis.
            TextRenderer.DrawText(g,Text,Font,zonaTexto,Theme.Texto,
                                  TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak
                                | TextFormatFlags.EndEllipsis);
        }
    }
}

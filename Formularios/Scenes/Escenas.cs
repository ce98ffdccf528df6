using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Scenes
{
    /// <summary>Un paso del recorrido guiado: su título, el rectángulo que se resalta, el texto y quién pinta la pantalla.</summary>
    internal sealed record MenuItem(string Titulo, RectangleF Resalte, string Texto, Action<Graphics> Pintar)
    {
        /// <summary>El recorrido al que pertenece el paso.</summary>
        public string Recorrido { get; init; } = "";
        /// <summary>La pausa antes de pasar al paso siguiente, en milisegundos.</summary>
        public float PausaMs { get; init; }
    }

    internal static class Tour
    {
        /// <summary>Arma los pasos de un recorrido.</summary>
        public static IReadOnlyList<MenuItem> Build(string titulo, (string, RectangleF, string, Action<Graphics>)[] pasos, float gapMs)
            => pasos.Select(p => new MenuItem(p.Item1, p.Item2, p.Item3, p.Item4) { Recorrido = titulo, PausaMs = gapMs }).ToList();
    }

    /// <summary>
    /// Dónde va el dibujo de una escena: un lienzo de un ancho fijo, corrido por el margen, con lugar para las barras
    /// a la derecha y una separación debajo. Los rectángulos de los pasos y el dibujo pasan por el mismo corrimiento.
    /// </summary>
    internal sealed class Layout(float ancho, float scrollBarras, float padding, float gap)
    {
        public float Ancho => ancho;
        public float AnchoTotal => ancho + scrollBarras + 2 * padding;
        public float Separacion => gap;

        public RectangleF Rect(float x, float y, float w, float h) => new(x + padding, y + padding, w, h);

        /// <summary>El pintor, corrido por el margen y recortado al ancho del lienzo.</summary>
        public Action<Graphics> Painter(Action<Graphics> pintor) => g =>
        {
            GraphicsState estado = g.Save();
            try
            {
                g.TranslateTransform(padding, padding);
                g.IntersectClip(new RectangleF(0, 0, ancho, 1e5f));
                pintor(g);
            }
            finally { g.Restore(estado); }
        };
    }

    /// <summary>Las piezas con que se dibujan las pantallas de muestra.</summary>
    internal static class Panels
    {
        public static Color Card => Tema.Theme.Mix(Tema.Theme.Superficie, Tema.Theme.Fondo, .35f);
        public static Color Tx => Tema.Theme.Texto;
        public static Color Su => Tema.Theme.TextoSuave;
        public static Color Fondo => Tema.Theme.Fondo;
        public static Color Hondo => Tema.Theme.Mix(Tema.Theme.Fondo, Color.Black, .1f);

        /// <summary>Un panel redondeado, con borde si se da su color.</summary>
        public static void Box(Graphics g, float x, float y, float w, float h, float r, Color relleno, Color? contorno, float contornoGrosor)
        {
            using var camino = Tema.GraphicsPaths.RoundedRect(new RectangleF(x, y, w, h), r);
            using (var brocha = new SolidBrush(relleno)) g.FillPath(brocha, camino);
            if (contorno is { } borde)
                using (var lapiz = new Pen(borde, contornoGrosor)) g.DrawPath(lapiz, camino);
        }

        /// <summary>Un texto de una línea, centrado en alto sobre y; alinea dice si x es su izquierda, su centro o su derecha.</summary>
        public static void Label(Graphics g, string texto, float x, float y, float tam, Color color, bool negrita, StringAlignment alinea)
        {
            using var fuente = new Font("Segoe UI", tam, negrita ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            using var brocha = new SolidBrush(color);
            using var formato = new StringFormat { Alignment = alinea, LineAlignment = StringAlignment.Center };
            g.DrawString(texto, fuente, brocha, x, y, formato);
        }

        /// <summary>Un botón: el color de fondo y el texto centrado, en blanco o en el color del texto.</summary>
        public static void Button(Graphics g, float x, float y, float w, float h, Color color, string texto, bool blanco, float grosor)
        {
            Box(g, x, y, w, h, 8, color, null, 0);
            Label(g, texto, x + w / 2, y + h / 2, grosor, blanco ? Color.White : Tx, true, StringAlignment.Center);
        }
    }

    internal static class Badges
    {
        /// <summary>Un círculo lleno.</summary>
        public static void Dot(Graphics g, float cx, float cy, float r, Color relleno)
        {
            using var brocha = new SolidBrush(relleno);
            g.FillEllipse(brocha, cx - r, cy - r, 2 * r, 2 * r);
        }
    }

    internal static class ColorHelper
    {
        /// <summary>El color con otra transparencia.</summary>
        public static Color WithAlpha(Color color, int alpha) => Color.FromArgb(alpha, color);
    }
}

namespace Animation
{
    internal static class Brand
    {
        /// <summary>El color de la marca.</summary>
        public static Color Color => Color.FromArgb(230, 122, 24);
    }
}

namespace Dashboard.Widgets
{
    internal static class ImageDrawer
    {
        /// <summary>Un avatar: un círculo con un degradé inclinado y la inicial del texto.</summary>
        public static void DrawAvatar(Graphics g, Rectangle rect, float anguloDeg, string texto)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var degrade = new LinearGradientBrush(rect, Color.FromArgb(92, 160, 236), Color.FromArgb(40, 96, 180), anguloDeg))
                g.FillEllipse(degrade, rect);
            var inicial = string.IsNullOrWhiteSpace(texto) ? "" : texto.Trim().Substring(0, 1).ToUpperInvariant();
            using var fuente = new Font("Segoe UI", rect.Height * .45f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var centrado = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(inicial, fuente, Brushes.White, rect, centrado);
        }
    }
}

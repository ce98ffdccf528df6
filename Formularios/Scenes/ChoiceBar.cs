using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Scenes
{
    /// <summary>
    /// Footer strip of key/action pairs, each coloured by its Tipo.
    /// </summary>
    internal sealed class ChoiceBar : System.Windows.Forms.Control
    {
        private System.ValueTuple<string, ChoiceBar.Tipo>[] parts;
        public ChoiceBar(params System.ValueTuple<string, ChoiceBar.Tipo>[] partes)
        {
            parts = partes;
            // SupportsTransparentBackColor must be set before BackColor becomes Transparent, or
            // WinForms throws ArgumentException. Double buffering with AllPaintingInWmPaint avoids
            // flicker.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
                | System.Windows.Forms.ControlStyles.SupportsTransparentBackColor | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = System.Drawing.Color.Transparent;
            Font = global::Tema.Theme.Font(9f, System.Drawing.FontStyle.Regular);
            Height = 24;
        }
        /// <summary>
        /// Replaces the whole set and repaints.
        /// </summary>
        public void SetParts(params System.ValueTuple<string, ChoiceBar.Tipo>[] partes) { parts = partes; Invalidate(); }
        /// <summary>
        /// Neutro returns TextoSuave unchanged. Other kinds go through Theme.Mix with 0.55 on a dark
        /// theme and 0.6 otherwise.
        /// </summary>
        internal static System.Drawing.Color ColorFor(ChoiceBar.Tipo tipo) { System.Drawing.Color color; switch (tipo) {
                case ChoiceBar.Tipo.Aceptar: color = global::Tema.Theme.VerdeBoton; break; case ChoiceBar.Tipo.Elegir:
                    color = System.Drawing.Color.FromArgb(234, 170, 0);
                    break; case ChoiceBar.Tipo.Cancelar: color = global::Tema.Theme.RojoBoton; break; default: color =
                        global::Tema.Theme.TextoSuave; break;
            }; return tipo != ChoiceBar.Tipo.Neutro ? global::Tema.Theme.Mix(color1: global::Tema.Theme.TextoSuave,
                color2: color, amt: global::Tema.Theme.EsOscuro ? 0.55f : 0.6f) : color;
        }
        /// <summary>
        /// The value font is 0.5 pt smaller but never below 7.5: 9 becomes 8.5. Scale is
        /// DeviceDpi/96, so 144 DPI gives 1.5.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs args) { using (System.Drawing.Font valueFont = global::Tema.Theme.Font(tam: System.Math.Max(val1: 7.5f,
            val2: Font.SizeInPoints - 0.5f))) {  global::Tema.TextFitter.DrawParts(args.Graphics, escala: DeviceDpi / 96f, r: ClientRectangle, fuenteClave: Font,
                fuenteValor: valueFont, items: parts.Select(p => ParsePart(p.Item1, p.Item2)).ToArray(), alinear: false); }; }
        /// <summary>
        /// Fixed prefixes are checked first. Otherwise the first word is a key if it is in keyWords
        /// (case-insensitive) or is 'F' plus one or two digits (F1..F99, uppercase F only). A key
        /// is split off only when a space follows it. Otherwise the whole text becomes the value.
        /// </summary>
        public static System.ValueTuple<string, string, ChoiceBar.Tipo> ParsePart(string texto, ChoiceBar.Tipo tipo)
        {
            texto = texto.Trim();
            int space; foreach (string prefix in new[] { Formatting.Strings.aNb(), Formatting.Strings.aNC(), Formatting.Strings.aNc(), Formatting.Strings.aND() }) if (texto.StartsWith(prefix))
                    return (prefix.Replace(Formatting.Strings.Fc(), Formatting.Strings.bR()), texto.Substring(prefix.Length).Trim(), tipo); space = texto.IndexOf(' ');
            string
            key = space > 0 ? texto.Substring(0, space) : texto; bool isKey = keyWords.Contains(key, System.StringComparer.OrdinalIgnoreCase); if (!isKey) {  int
                length = key.Length; isKey = length >= 2 && length <= 3 && key[0] == 'F' && key.Substring(1).All(char.IsDigit); }; if
                    (isKey && space > 0) return (key, texto.Substring(space + 1), tipo); return (Formatting.Strings.bR(), texto, tipo);
        }
        private static readonly string[] keyWords = new string[] { Formatting.Strings.Ij(), Formatting.Strings.Ik(), Formatting.Strings.aNd(), Formatting.Strings.Hu(), Formatting.Strings.Ht(), Formatting.Strings.aNE(), Formatting.Strings.aNe(), Formatting.Strings.aNF() };
        public enum Tipo { Aceptar, Elegir, Cancelar, Neutro }
    }
}

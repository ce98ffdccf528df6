using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Tema;
namespace Animation
{
    // ══════════════════════════════ TARJETA ══════════════════════════════
    sealed record ChoiceOption(string Titulo, string Debajo, Color Color, char Signo,
                    Action<Graphics, float, float, float> Dibujo);
}

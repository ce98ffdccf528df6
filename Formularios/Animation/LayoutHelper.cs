using System;
using System.Windows.Forms;

namespace Animation;

/// <summary>Encierra un control en un desplazador que llena su lugar y le ajusta el ancho al del
/// desplazador, dejando sitio para la barra vertical cuando el control es mas alto que el.</summary>
internal static class LayoutHelper
{
    public static global::Tema.Desplazador AttachFill(Control control, Action? acomodar = null, bool suave = true)
    {
        // Docking is cleared because Ajustar sets the control's width itself.
        control.Dock = DockStyle.None;
        var desplazador = new global::Tema.Desplazador(control)
        {
            Dock = DockStyle.Fill,
            Suave = suave
        };

        // Setting the width below raises SizeChanged, which calls Ajustar again; this flag stops
        // that re-entry.
        bool acomodando = false;
        desplazador.Resize += (remitente, evento) => Ajustar();
        desplazador.HandleCreated += (remitente, evento) => Ajustar();
        control.SizeChanged += (remitente, evento) => Ajustar();
        return desplazador;

        void Ajustar()
        {
            // Nothing is sized until the scroller has a width.
            if (acomodando || desplazador.ClientSize.Width <= 0)
                return;
            acomodando = true;
            try
            {
                // 14 logical px is kept for the vertical bar only when the control is taller than
                // the viewport; at 192 DPI that is 28 px.
                int barra = control.Height > desplazador.ClientSize.Height
                    ? desplazador.LogicalToDeviceUnits(global::Tema.Desplazador.Barra)
                    : 0;
                int ancho = Math.Max(0, desplazador.ClientSize.Width - barra);
                if (control.Width != ancho)
                    control.Width = ancho;

                acomodar?.Invoke();

                // acomodar may change the height, so the need for the bar can flip, and the width
                // is then recomputed once more.
                int con = control.Height > desplazador.ClientSize.Height
                    ? desplazador.LogicalToDeviceUnits(global::Tema.Desplazador.Barra)
                    : 0;
                if (con != barra)
                {
                    control.Width = Math.Max(0, desplazador.ClientSize.Width - con);
                    acomodar?.Invoke();
                }
            }
            finally
            {
                acomodando = false;
            }
        }
    }

    /// <param name="alto">Alto minimo del control, en unidades logicas; si el desplazador es mas
    /// alto, el control toma su alto.</param>
    public static global::Tema.Desplazador AttachHeight(Control control, int alto)
    {
        global::Tema.Desplazador? desplazador = null;
        desplazador = AttachFill(control, acomodar: () =>
        {
            int altura = Math.Max(desplazador!.ClientSize.Height,
                desplazador.LogicalToDeviceUnits(alto));
            if (control.Height != altura)
                control.Height = altura;
        }, suave: false);
        return desplazador;
    }
}

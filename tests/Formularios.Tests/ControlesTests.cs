using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Animation;
using Scenes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Formularios.Tests;

public class ControlesTests
{
    /// <summary>Calls a protected handler (OnPaint, OnMouseMove…) the way the window would.</summary>
    internal static void Llamar(Control c, string metodo, EventArgs args)
        => c.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic, null, [args.GetType()], null)!.Invoke(c, [args]);

    /// <summary>What the control paints, as the bytes of a PNG.</summary>
    internal static byte[] Pintar(Control c)
    {
        // Magenta goes down first, so areas the control leaves unpainted still take part in the
        // comparison. Equal PNG bytes mean identical painting.
        using var bmp = new Bitmap(c.Width, c.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Magenta);
            Llamar(c, "OnPaint", new PaintEventArgs(g, c.ClientRectangle));
        }
        using var m = new MemoryStream();
        bmp.Save(m, System.Drawing.Imaging.ImageFormat.Png);
        return m.ToArray();
    }

    /// <summary>
    /// Left button, one click, no wheel.
    /// </summary>
    static MouseEventArgs Raton(int x, int y) => new(MouseButtons.Left, 1, x, y, 0);

    [Fact]
    public void KeyHintButtonQuitaElPrefijoYPintaSiNoYEncima()
    {
        // Surrounding spaces and the first word never reach Text, whatever the case of its
        // letters.
        Assert.Equal("Cobrar", new KeyHintButton("  bgk Cobrar ", Color.Green, true, "F1").Text);
        Assert.Equal("Salir", new KeyHintButton("BgL Salir", Color.Red, false, "Esc").Text);

        var si = new KeyHintButton("Cobrar", Color.Green, true, "F1") { Size = new Size(160, 170) };
        var no = new KeyHintButton("Cobrar", Color.Green, false, "F1") { Size = new Size(160, 170) };
        // Hovering must change the painting, and leaving must restore it byte for byte.
        var antes = Pintar(si);
        Assert.NotEqual(antes, Pintar(no));
        Llamar(si, "OnMouseEnter", EventArgs.Empty);
        Assert.NotEqual(antes, Pintar(si));
        Llamar(si, "OnMouseLeave", EventArgs.Empty);
        Assert.Equal(antes, Pintar(si));
    }

    /// <summary>
    /// Five options in three columns give a full row of three and a short row of two. Only option 1
    /// carries '+'.
    /// </summary>
    static OptionGrid Rejilla(bool centrar) => new(Enumerable.Range(1, 5).Select(i => new ChoiceOption("Opción " + i, "debajo", Color.SteelBlue, i == 1 ? '+' : ' ',
        (g, x, y, t) => g.FillRectangle(Brushes.Black, x - t / 4, y - t / 4, t / 2, t / 2))).ToArray()) { Size = new Size(640, 440), Columnas = 3, CentradasAlto = centrar };

    [Fact]
    public void OptionGridEligeCentraLaFilaCortaYVela()
    {
        var elegidas = new List<int>();
        var centrada = Rejilla(true);
        centrada.Elegido += elegidas.Add;
        // With the short row centred, (520,300) lands on option 5 and (100,300) on the empty space
        // to its left, so only 1 and 5 are chosen.
        Llamar(centrada, "OnMouseClick", Raton(20, 20));
        Llamar(centrada, "OnMouseClick", Raton(520, 300));
        Llamar(centrada, "OnMouseClick", Raton(100, 300));
        Assert.Equal([1, 5], elegidas);

        var arriba = Rejilla(false);
        arriba.Elegido += elegidas.Add;
        // Without centring, the short row starts at the left, so (100,300) is option 4 and
        // (520,300) falls past option 5.
        Llamar(arriba, "OnMouseClick", Raton(100, 300));
        Llamar(arriba, "OnMouseClick", Raton(520, 300));
        Assert.Equal([1, 5, 4], elegidas);

        var antes = Pintar(centrada);
        Llamar(centrada, "OnMouseMove", Raton(20, 20));
        var encima = Pintar(centrada);
        Assert.NotEqual(antes, encima);
        centrada.SetSubtitle(0, "hoy: 12 ventas");
        var conDetalle = Pintar(centrada);
        Assert.NotEqual(encima, conDetalle);
        // Blocking 2 changes the painting and stops the click at (520,20), the third cell of the
        // first row, from raising Elegido.
        centrada.Bloqueadas.Add(2);
        Assert.NotEqual(conDetalle, Pintar(centrada));
        Llamar(centrada, "OnMouseClick", Raton(520, 20));
        Assert.Equal([1, 5, 4], elegidas);
    }

    [Fact]
    public void ValueSliderVaDeA15ConRatonYFlechas()
    {
        // At 260 px for 0..100, a press at x = 130 gives 45 rather than 50. Arrow keys move by 15.
        var barra = new ValueSlider { Minimo = 0, Maximo = 100, Size = new Size(260, 40) };
        var cambios = 0;
        barra.Cambio += (_, _) => cambios++;
        Llamar(barra, "OnMouseDown", Raton(130, 20));
        Assert.Equal(45, barra.Valor);
        Llamar(barra, "OnKeyDown", new KeyEventArgs(Keys.Right));
        Assert.Equal(60, barra.Valor);
        Llamar(barra, "OnMouseMove", Raton(500, 20));
        Assert.Equal(100, barra.Valor);
        Llamar(barra, "OnMouseUp", Raton(500, 20));
        // At 100, Right clamps and raises no Cambio. That leaves four changes: press, arrow, drag
        // and arrow.
        Llamar(barra, "OnKeyDown", new KeyEventArgs(Keys.Right));
        Llamar(barra, "OnKeyDown", new KeyEventArgs(Keys.Left));
        Assert.Equal(85, barra.Valor);
        Assert.Equal(4, cambios);
        // A value below Minimo clamps to it.
        barra.Valor = -20;
        Assert.Equal(0, barra.Valor);
        Assert.NotEqual(Pintar(barra), Pintar(new ValueSlider { Minimo = 0, Maximo = 100, Size = new Size(260, 40), SolALaIzquierda = true }));
    }

    [Fact]
    public void LayoutHelperDejaLugarALaBarraSoloSiHaceFalta()
    {
        // 300 px of content in a 150 px view needs the vertical bar, so width is 200 − 14 = 186.
        // At 100 px it fits and gets the full 200.
        var alto = new Panel { Height = 300 };
        var desplazador = LayoutHelper.AttachFill(alto);
        desplazador.Size = new Size(200, 150);
        Assert.Equal(186, alto.Width);
        alto.Height = 100;
        Assert.Equal(200, alto.Width);

        var lleno = new Panel();
        // The height stays 400 while the view is shorter. A 500 px view stretches the panel to 500
        // and drops the bar.
        var otro = LayoutHelper.AttachHeight(lleno, 400);
        otro.Size = new Size(200, 150);
        Assert.Equal((186, 400), (lleno.Width, lleno.Height));
        otro.Size = new Size(200, 500);
        Assert.Equal((200, 500), (lleno.Width, lleno.Height));
    }

    [Fact]
    public void ChoiceBarSeparaTeclaYAccion()
    {
        var n = ChoiceBar.Tipo.Neutro;
        // A first word becomes the key only when text follows it. F12 counts as a key, but F123
        // and lowercase f5 don't. Otherwise the fixed default key comes back with the whole
        // trimmed text as the action.
        Assert.Equal(("aNb", "Guardar", n), ChoiceBar.ParsePart(" aNb  Guardar ", n));
        Assert.Equal(("ij", "cobrar", ChoiceBar.Tipo.Aceptar), ChoiceBar.ParsePart("ij cobrar", ChoiceBar.Tipo.Aceptar));
        Assert.Equal(("F12", "Buscar", n), ChoiceBar.ParsePart("F12 Buscar", n));
        Assert.Equal(("bR", "F123 Buscar", n), ChoiceBar.ParsePart("F123 Buscar", n));
        Assert.Equal(("bR", "f5 Buscar", n), ChoiceBar.ParsePart("f5 Buscar", n));
        Assert.Equal(("bR", "Ij", n), ChoiceBar.ParsePart("Ij", n));

        var barra = new ChoiceBar() { Width = 400 };
        var vacia = Pintar(barra);
        barra.SetParts(("F1 Cobrar", ChoiceBar.Tipo.Aceptar), ("Esc Salir", ChoiceBar.Tipo.Cancelar));
        Assert.NotEqual(vacia, Pintar(barra));
    }

    [Fact]
    public void LasEscenasTienenSusPasosYPintan()
    {
        // The second call must return the same list instance, so each scene builds its steps once.
        foreach (var (pasos, otraVez, cuantos, ancho) in new[] { (HomeScene.GetItems(), HomeScene.GetItems(), 8, 720), (StatusScene.GetRows(), StatusScene.GetRows(), 6, 1400) })
        {
            Assert.Same(pasos, otraVez);
            Assert.Equal(cuantos, pasos.Count);
            foreach (var paso in pasos)
            {
                using var bmp = new Bitmap(ancho, 760);
                using var g = Graphics.FromImage(bmp);
                paso.Pintar(g);
                // Every step must paint the point (100,300) and keep its highlight inside the
                // canvas.
                Assert.NotEqual(Color.FromArgb(0, 0, 0, 0), bmp.GetPixel(100, 300));
                Assert.True(new RectangleF(0, 0, ancho, 760).Contains(paso.Resalte));
            }
        }
    }
}

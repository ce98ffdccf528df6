// Ejemplo: una ventana con los controles de la biblioteca, un paso del recorrido pintado y un botón
// que pone el cartel del reinicio (aquí no reinicia la compu: lo anota en la barra de abajo).
using System.Drawing;
using System.Windows.Forms;
using Animation;
using PuntoDeVenta.Formularios;
using Scenes;

var ventana = new Form { Text = "Formularios: ejemplo", ClientSize = new Size(1000, 700) };
var barra = new ChoiceBar(("F1 Cobrar", ChoiceBar.Tipo.Aceptar), ("F10 Salir", ChoiceBar.Tipo.Cancelar)) { Dock = DockStyle.Bottom, Height = 40 };

var opciones = new OptionGrid(
    new ChoiceOption("Vender", "caja abierta", Color.SeaGreen, '+', (g, x, y, t) => g.FillEllipse(Brushes.White, x - t / 4, y - t / 4, t / 2, t / 2)),
    new ChoiceOption("Productos", "lista de precios", Color.SteelBlue, ' ', (g, x, y, t) => g.FillRectangle(Brushes.White, x - t / 4, y - t / 4, t / 2, t / 2)),
    new ChoiceOption("Informes", "del turno", Color.DarkOrange, ' ', (g, x, y, t) => g.FillRectangle(Brushes.White, x - t / 4, y - t / 6, t / 2, t / 3)))
{ Bounds = new Rectangle(10, 10, 480, 220), Columnas = 2, CentradasAlto = true };
opciones.SetSubtitle(0, "hoy: 12 ventas");
opciones.Bloqueadas.Add(2);
opciones.Elegido += n => barra.SetParts(($"F1 Elegida {n}", ChoiceBar.Tipo.Aceptar), ("F10 Salir", ChoiceBar.Tipo.Cancelar));

var deslizador = new ValueSlider { Minimo = 0, Maximo = 120, Valor = 45, Bounds = new Rectangle(10, 250, 480, 40) };
var cobrar = new KeyHintButton("Cobrar", Color.SeaGreen, true, "F1") { Bounds = new Rectangle(10, 310, 160, 170) };
var reinicio = new KeyHintButton("Reiniciar", Color.IndianRed, false, "F9") { Bounds = new Rectangle(190, 310, 160, 170) };
CartelReinicio.SegundosAhora = 10;
CartelReinicio.ReiniciarDePrueba = () => { ventana.BeginInvoke(new Action(() => barra.SetParts(("F10 Se reiniciaría la compu", ChoiceBar.Tipo.Cancelar)))); Application.ExitThread(); };
reinicio.Click += (_, _) => barra.SetParts((CartelReinicio.Empezar(() => ventana.BeginInvoke(new Action(() => ventana.Text = "Venta guardada"))), ChoiceBar.Tipo.Neutro));

var paso = HomeScene.GetItems()[0];
var recorrido = new Panel { Bounds = new Rectangle(500, 10, 490, 620), BackColor = Color.White };
recorrido.Paint += (_, e) =>
{
    e.Graphics.ScaleTransform(0.65f, 0.65f);
    paso.Pintar(e.Graphics);
    using var resalte = new Pen(Color.OrangeRed, 4);
    e.Graphics.DrawRectangle(resalte, Rectangle.Round(paso.Resalte));
    e.Graphics.ResetTransform();
    e.Graphics.DrawString(paso.Titulo + ": " + paso.Texto, SystemFonts.DefaultFont, Brushes.Black, new RectangleF(0, 560, 490, 60));
};

ventana.Controls.AddRange([opciones, deslizador, cobrar, reinicio, recorrido, barra]);
Application.Run(ventana);

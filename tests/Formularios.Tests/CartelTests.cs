using System.Windows.Forms;
using PuntoDeVenta.Formularios;

namespace Formularios.Tests;

public class CartelTests
{
    [Fact]
    public void UnSoloCartelQueGuardaYDespuesReinicia()
    {
        var pasos = new List<string>();
        // One second keeps the countdown short enough for the test to wait it out.
        CartelReinicio.SegundosAhora = 1;
        CartelReinicio.ReiniciarDePrueba = () => { lock (pasos) pasos.Add("reiniciar"); Application.ExitThread(); };

        Assert.StartsWith("Cartel puesto", CartelReinicio.Empezar(() => { lock (pasos) pasos.Add("guardar"); }));
        Assert.Equal("Ya hay un reinicio en cuenta regresiva", CartelReinicio.Empezar(() => { lock (pasos) pasos.Add("otro"); }));
        // Polls for up to 10 s (100 × 100 ms) for both steps. The pause after it gives the refused
        // second countdown time to add a third step if it ran.
        for (var i = 0; i < 100 && pasos.Count < 2; i++) Thread.Sleep(100);
        Thread.Sleep(300);
        Assert.Equal(["guardar", "reiniciar"], pasos);
    }
}

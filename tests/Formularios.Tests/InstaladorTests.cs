using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Forms;
using Instalador;

namespace Formularios.Tests;

public class InstaladorTests
{
    /// <summary>
    /// A fresh folder per call keeps installs from seeing each other's files.
    /// </summary>
    static string Carpeta() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "instalador-" + Guid.NewGuid().ToString("N"))).FullName;

    static byte[] Paquete()
    {
        using var m = new MemoryStream();
        // The package embedded in the installer is the reference for sizes after extraction.
        typeof(Ventana).Assembly.GetManifestResourceStream("Paquete.zip")!.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>Opens the window for that destination, presses its button once it shows, and returns its text once it is done.</summary>
    static string InstalarConLaVentana(string destino)
    {
        Ventana? ventana = null;
        // The window needs an STA thread running its own message loop. This thread only reads it
        // through Invoke.
        var hilo = new Thread(() =>
        {
            var v = new Ventana(["Instalador.exe", "--destino", destino]);
            v.Shown += (_, _) => v.Controls.OfType<Button>().Single().PerformClick();
            ventana = v;
            Application.Run(v);
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        // Under Mono the handle exists before the window records its thread; until then Invoke runs the read here, while the window is still being built.
        while (ventana is not { InvokeRequired: true }) Thread.Sleep(50);
        string Texto() => (string)ventana.Invoke(new Func<string>(() => ventana.Controls.OfType<TextBox>().Single().Text));
        // Polls for up to 30 s until the log shows either outcome.
        for (var i = 0; i < 300 && !Texto().Contains("Listo") && !Texto().Contains("Salió Mal"); i++) Thread.Sleep(100);
        var texto = Texto();
        // Closing on the window's own thread ends Application.Run, which lets Join return.
        ventana.Invoke(new Action(ventana.Close));
        hilo.Join();
        return texto;
    }

    [Fact]
    public void ElProgramaAbreSuVentana()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instalador.exe");
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --destino \"{Carpeta()}\"") { UseShellExecute = false })!;
        // Still running after 4 s means the window came up rather than the program failing at
        // start.
        Assert.False(p.WaitForExit(4000));
        p.Kill();
    }

    [Fact]
    public void InstalaEnUnaCarpetaVaciaYEncimaDeOtraInstalacion()
    {
        var destino = Carpeta();
        var texto = InstalarConLaVentana(destino);
        Assert.Contains("Se Instala En " + destino, texto);
        Assert.Contains("VF Soporte Admin.dll", texto);
        Assert.EndsWith("Listo." + Environment.NewLine, texto);
        using var zip = new ZipArchive(new MemoryStream(Paquete()));
        foreach (var entrada in zip.Entries)
            Assert.Equal(entrada.Length, new FileInfo(Path.Combine(destino, entrada.FullName)).Length);

        var dll = Path.Combine(destino, "PuntoDeVenta.dll");
        // Stale content in place of the dll must be replaced by the second install.
        File.WriteAllText(dll, "la versión anterior");
        Assert.EndsWith("Listo." + Environment.NewLine, InstalarConLaVentana(destino));
        Assert.Equal(zip.GetEntry("PuntoDeVenta.dll")!.Length, new FileInfo(dll).Length);
    }

    [Fact]
    public void UnPaqueteDanadoDiceQueElInstaladorEstaDanado()
    {
        var destino = Carpeta();
        var paquete = Paquete();
        // Half the package is a truncated zip. It must throw before anything is written, so the
        // destination stays empty.
        var ex = Assert.Throws<InvalidDataException>(() => Ventana.Instalar(new MemoryStream(paquete, 0, paquete.Length / 2), destino, _ => { }));
        Assert.StartsWith("El Instalador Está Dañado", Liberar.Traducir(ex, destino));
        Assert.Empty(Directory.GetFileSystemEntries(destino));
    }

    [Fact]
    public void ExtraerSobreAlgoQueNoSePuedeEscribirLoDice()
    {
        var destino = Carpeta();
        // A folder under the dll's name blocks writing the file there.
        var ocupado = Directory.CreateDirectory(Path.Combine(destino, "PuntoDeVenta.dll")).FullName;
        using var zip = new ZipArchive(new MemoryStream(Paquete()));
        var ex = Assert.ThrowsAny<Exception>(() => Liberar.Extraer(zip.GetEntry("PuntoDeVenta.dll")!, ocupado, destino, _ => { }, porNombre: true));
        Assert.StartsWith("Windows No Dejó Escribir En " + destino, Liberar.Traducir(ex, destino));
    }

    [Fact]
    public void SiElNuevoNoSePuedeBajarElViejoQuedaEnSuLugar()
    {
        var carpeta = Carpeta();
        var destino = Path.Combine(carpeta, "PuntoDeVenta.exe");
        File.WriteAllText(destino, "la versión anterior");
        var m = new MemoryStream();
        using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("PuntoDeVenta.exe").Open())) w.Write(new string('n', 5000));
        var dañado = m.ToArray();
        // The local header has 30 fixed bytes, then the name (length at offset 26) and the extra
        // field (length at 28). Skipping both lands on the first compressed byte, byte 46 for this
        // 16-character name with no extra field.
        dañado[30 + BitConverter.ToUInt16(dañado, 26) + BitConverter.ToUInt16(dañado, 28)] = 7; // a deflate block type that doesn't exist
        using var zip = new ZipArchive(new MemoryStream(dañado));
        // The program is open. (Mono empties the file on each refused open, so its name is what shows where the old one is.)
        using (new FileStream(destino, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.ThrowsAny<Exception>(() => Liberar.Extraer(zip.Entries[0], destino, carpeta, _ => { }, porNombre: true));
        Assert.True(File.Exists(destino));
        // After the failed replacement, no copy set aside under a "viejo" name may remain.
        Assert.Empty(Directory.GetFiles(carpeta, "*.viejo-*"));
    }

    [Fact]
    public void TraducirCadaCaso()
    {
        const string c = "C:\\PuntoDeVenta";
        // The HResult chooses the message. An unknown exception keeps its own text as the detail.
        Assert.StartsWith("Windows No Dejó Escribir", Liberar.Traducir(new UnauthorizedAccessException(), c));
        Assert.StartsWith("Windows No Dejó Escribir", Liberar.Traducir(new IOException("x", unchecked((int)0x80070005)), c));
        // Text after "En Uso: " names the file in brackets. The other in-use code, with no such
        // text, gets none.
        Assert.StartsWith("Un Archivo De Venta Fácil Sigue Abierto Por Otro Programa (PuntoDeVenta.exe).", Liberar.Traducir(new IOException("En Uso: PuntoDeVenta.exe", unchecked((int)0x80070020)), c));
        Assert.StartsWith("Un Archivo De Venta Fácil Sigue Abierto Por Otro Programa.", Liberar.Traducir(new IOException("bloqueado", unchecked((int)0x80070021)), c));
        Assert.StartsWith("No Hay Lugar En El Disco", Liberar.Traducir(new IOException("lleno", unchecked((int)0x80070070)), c));
        Assert.StartsWith("No Hay Lugar En El Disco", Liberar.Traducir(new IOException("lleno", unchecked((int)0x80070027)), c));
        Assert.StartsWith("El Instalador Está Dañado", Liberar.Traducir(new InvalidDataException(), c));
        Assert.EndsWith("(Detalle: otra cosa)", Liberar.Traducir(new InvalidOperationException("otra cosa"), c));
    }
}

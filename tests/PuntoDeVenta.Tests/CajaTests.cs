using System.Text.Json.Nodes;
using Animation;
using CashRegister;
using FirebirdSql.Data.FirebirdClient;

namespace PuntoDeVenta.Tests;

public class CajaTests : IDisposable
{
    static readonly DateTime Abrio = new(2026, 12, 1, 8, 0, 0), Cerro = new(2026, 12, 1, 20, 0, 0);

    public CajaTests()
    {
        // xUnit builds the class per test, so every test starts from a freshly seeded temporary
        // database that Dispose deletes.
        Config(null);
        Ejecutar("INSERT INTO CAJAS (NUMERO, ABRIO, CERRO, INICIAL, DIGITAL_INICIAL, ENTRADAS, SALIDAS) VALUES (@p0, @p1, @p2, 100, 20, 10, 5)", 5, Abrio, Cerro);
        // Session 0 is the open one, opened today.
        Ejecutar("INSERT INTO CAJAS (NUMERO, ABRIO, INICIAL) VALUES (0, @p0, 50)", DateTime.Today);
        string[] nombres = ["Pan", "Leche", "Queso", "Yerba", "Azúcar", "Fideos"];
        for (var i = 0; i < nombres.Length; i++)
            Ejecutar("INSERT INTO PRODUCTOS (ID, NOMBRE, FAMILIA) VALUES (@p0, @p1, @p2)", i + 1, nombres[i], i < 1 ? "Panadería" : i < 3 ? "Lácteos" : "Almacén");
        // Session 5: three sales (one on credit, one in branch 2) and one cancelled; session 0: one sale.
        Venta(1, 5, "1", 300, 300, [(1, 6, 60), (2, 3, 90), (3, 1, 150)]);
        Venta(2, 5, "2", 120, 0, [(4, 2, 80), (5, 1, 40)]);
        Venta(3, 5, "1", 70, 40, [(6, 1, 30), (1, 2, 20), (2, 1, 20)], fiado: 30);
        Venta(4, 5, "1", 999, 999, [(3, 50, 999)], anulada: 1);
        Venta(5, 0, "1", 10, 10, [(1, 1, 10)]);
    }

    static void Config(JsonObject? extra)
    {
        var cfg = extra ?? [];
        cfg["RutaBaseDatos"] = Path.Combine(Path.GetTempPath(), "pdv-caja-prueba.fdb");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), cfg.ToJsonString());
    }

    static void Ejecutar(string sql, params object[] valores)
    {
        using var c = Base.Abrir();
        using var cmd = new FbCommand(sql, c);
        for (var i = 0; i < valores.Length; i++) cmd.Parameters.AddWithValue("@p" + i, valores[i]);
        cmd.ExecuteNonQuery();
    }

    static void Venta(int id, int caja, string sucursal, decimal total, decimal efectivo, (int Producto, decimal Cantidad, decimal Importe)[] detalle, decimal fiado = 0, int anulada = 0)
    {
        Ejecutar("INSERT INTO VENTAS (ID, CAJA, SUCURSAL, TOTAL, EFECTIVO, DIGITAL, FIADO, ANULADA) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
            id, caja, sucursal, total, efectivo, total - efectivo - fiado, fiado, anulada);
        foreach (var d in detalle)
            Ejecutar("INSERT INTO VENTA_DETALLE (VENTA, PRODUCTO, CANTIDAD, IMPORTE) VALUES (@p0, @p1, @p2, @p3)", id, d.Producto, d.Cantidad, d.Importe);
    }

    [Fact]
    public void CorteDeUnaCajaCerradaDeEstePc()
    {
        // Session 5 without the cancelled sale has 3 sales, cash 300 + 0 + 40 = 340, credit 30 and
        // digital 120. The cancelled 999 is counted apart.
        var r = ShiftReport.FromRecord(new CashSession(5, Abrio, Cerro, "Ana", 3, 490, 999, Contado: 480, DigitalFinal: 30));
        Assert.Equal(Cerro, r.Fecha);
        Assert.Equal(new Downloads.SessionSummary(Abrio, 3, 340, 10, 5, 100, 20, false, 1, 999, 1, 30, 0, 120), r.Resumen);
        // Pan sells 6 + 2 = 8 units for 60 + 20 = 80, and the cancelled 50 Queso never count. The
        // list stops at five, leaving out Fideos (1 unit, 30).
        Assert.Equal(["Pan", "Leche", "Yerba", "Queso", "Azúcar"], r.MasVendidos.Select(m => m.Nombre));
        Assert.Equal(new Downloads.TopProduct("Pan", 8, 80), r.MasVendidos[0]);
        Assert.Equal(6, r.Productos.Count);
        // Lácteos is 90 + 150 + 20 = 260, Almacén is 80 + 40 + 30 = 150, and Panadería is 80.
        Assert.Equal([("Lácteos", 260m), ("Almacén", 150m), ("Panadería", 80m)], r.Familias);
        Assert.Null(r.Local);
    }

    [Fact]
    public void CorteDeUnaCajaDeOtroPcSaleDeSuFila()
    {
        // A negative number is another PC's session. Its totals come only from the record, and no
        // products are read.
        var r = ShiftReport.FromRecord(new CashSession(-3, Abrio, Cerro, "Beto", 7, 700, 50, VentasEfectivo: 650, Fiado: 50, Entradas: 1, Salidas: 2) { NumeroOrigen = 3 });
        Assert.Equal(new Downloads.SessionSummary(Abrio, 7, 650, 1, 2, 50, 0, false, 0, 0, 0, 50, 0, 0), r.Resumen);
        Assert.Empty(r.Productos);
    }

    [Fact]
    public void CorteDeLaCajaAbiertaLlevaLaFechaDeHoy()
    {
        // An open session has no close time, so its date is today.
        var r = ShiftReport.FromRecord(new CashSession(0, DateTime.Today, null, "Ana", 1, 10, 50));
        Assert.Equal(DateTime.Today, r.Fecha.Date);
        Assert.True(r.Resumen.Abierto);
        Assert.Equal(1, r.Resumen.Ventas);
        Assert.Equal([new CashRegister.SoldProduct("Pan", 1, 10)], r.Productos);
    }

    [Fact]
    public void CortePorSucursal()
    {
        // With branch 2 set, only sale 2 counts: one sale, no cash, 120 digital.
        Config(new JsonObject { ["Sucursal"] = "2", ["SucursalNombre"] = "Centro" });
        var r = ShiftReport.FromRecord(new CashSession(5, Abrio, Cerro, "Ana", 3, 490, 77, Entradas: 3));
        Assert.Equal("Centro", r.Local);
        Assert.Equal(new Downloads.SessionSummary(Abrio, 1, 0, 3, 0, 77, 0, false, 0, 0, 0, 0, 0, 120), r.Resumen);
    }

    [Fact]
    public void ReglasDeLaCaja()
    {
        // Diferencia is Contado − Esperado = 105 − 100 = 5.
        var cerrada = new CashSession(5, Abrio, Cerro, "Ana", 3, 490, 100, Esperado: 100, Contado: 105) { CajaNum = 2 };
        Assert.Equal(5, cerrada.Diferencia);
        Assert.StartsWith("CXf", cerrada.Caja);
        Assert.StartsWith("BTc", (cerrada with { Contado = 90 }).Caja);
        Assert.Equal("CXG", (cerrada with { Contado = 100 }).Caja);
        Assert.Equal("5", cerrada.NumeroTexto);
        Assert.Equal("bje2", cerrada.CajaNombre);
        Assert.Equal("bR", (cerrada with { CajaNum = 0 }).CajaNombre);

        var abierta = cerrada with { Numero = 0 };
        Assert.True(abierta.Abierto);
        Assert.Equal("GM", abierta.Caja);
        Assert.Equal("Yj", abierta.NumeroTexto);
        // Another PC's session shows its origin number. It is open only when AbiertoAjeno says so.
        var ajena = cerrada with { Numero = -4, NumeroOrigen = 4 };
        Assert.False(ajena.Abierto);
        Assert.Equal("4", ajena.NumeroTexto);
        Assert.True((ajena with { AbiertoAjeno = true }).Abierto);
    }

    public void Dispose()
    {
        File.Delete(Path.Combine(Path.GetTempPath(), "pdv-caja-prueba.fdb"));
        File.Delete(Path.Combine(AppContext.BaseDirectory, "config.json"));
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using PuntoDeVenta.Datos;

namespace CashRegister
{
  /// <summary>A product sold in a cash session.</summary>
  public sealed record SoldProduct(string Nombre, decimal Cantidad, decimal Importe);

  /// <summary>What was sold in a cash session, read from the program's database.</summary>
  internal static class Sales
  {
    /// <summary>The products sold in session numero, most sold first.</summary>
    internal static List<SoldProduct> Products(int numero)
    {
      var lista = new List<SoldProduct>();
      using var c = Base.Abrir();
      using var cmd = new FbCommand("SELECT p.NOMBRE, SUM(d.CANTIDAD), SUM(d.IMPORTE) FROM VENTA_DETALLE d JOIN VENTAS v ON v.ID = d.VENTA " +
        "JOIN PRODUCTOS p ON p.ID = d.PRODUCTO WHERE v.CAJA = @caja AND v.ANULADA = 0 GROUP BY p.NOMBRE ORDER BY 2 DESC, 3 DESC", c);
      cmd.Parameters.AddWithValue("@caja", numero);
      using var r = cmd.ExecuteReader();
      while (r.Read()) lista.Add(new SoldProduct(r.GetString(0), r.GetDecimal(1), r.GetDecimal(2)));
      return lista;
    }

    /// <summary>The amount sold per product family in session numero, largest first.</summary>
    internal static List<(string Nombre, decimal Monto)> Families(int numero)
    {
      var lista = new List<(string, decimal)>();
      using var c = Base.Abrir();
      using var cmd = new FbCommand("SELECT p.FAMILIA, SUM(d.IMPORTE) FROM VENTA_DETALLE d JOIN VENTAS v ON v.ID = d.VENTA " +
        "JOIN PRODUCTOS p ON p.ID = d.PRODUCTO WHERE v.CAJA = @caja AND v.ANULADA = 0 GROUP BY p.FAMILIA ORDER BY 2 DESC", c);
      cmd.Parameters.AddWithValue("@caja", numero);
      using var r = cmd.ExecuteReader();
      while (r.Read()) lista.Add((r.GetString(0), r.GetDecimal(1)));
      return lista;
    }
  }

  /// <summary>The program's Firebird database, embedded, at RespaldoCompu.RutaDeLaBase(); created from Caja.sql when missing.</summary>
  internal static class Base
  {
    internal static FbConnection Abrir()
    {
      var ruta = RespaldoCompu.RutaDeLaBase() ?? throw new FileNotFoundException("No encontré la base (config.json)");
      var texto = new FbConnectionStringBuilder
      {
        ServerType = FbServerType.Embedded, Database = ruta, ClientLibrary = OperatingSystem.IsWindows() ? "fbclient.dll" : "libfbclient.so.2",
        UserID = "SYSDBA", Charset = "UTF8", Pooling = false,
      }.ToString();
      if (!File.Exists(ruta))
      {
        FbConnection.CreateDatabase(texto);
        using var nueva = new FbConnection(texto);
        nueva.Open();
        using var esquema = typeof(Base).Assembly.GetManifestResourceStream("Caja.sql")!;
        foreach (var orden in new StreamReader(esquema).ReadToEnd().Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
          using (var cmd = new FbCommand(orden, nueva)) cmd.ExecuteNonQuery();
      }
      var c = new FbConnection(texto);
      c.Open();
      return c;
    }

    /// <summary>The summary of session numero: the session's row when there is one, otherwise the given values, and its sales (of one branch when sucursal is set).</summary>
    internal static Downloads.SessionSummary Resumen(int numero, string? sucursal, CashSession? caja)
    {
      using var c = Abrir();
      DateTime? abrio = caja?.Abrio;
      decimal inicial = caja?.Inicial ?? 0, digitalInicial = caja?.DigitalInicial ?? 0, entradas = caja?.Entradas ?? 0, salidas = caja?.Salidas ?? 0;
      var abierto = caja?.Abierto ?? false;
      if (caja == null)
      {
        using var fila = new FbCommand("SELECT ABRIO, CERRO, INICIAL, DIGITAL_INICIAL, ENTRADAS, SALIDAS FROM CAJAS WHERE NUMERO = @caja", c);
        fila.Parameters.AddWithValue("@caja", numero);
        using var r = fila.ExecuteReader();
        if (!r.Read()) throw new InvalidDataException("No está la caja " + numero);
        abrio = r.IsDBNull(0) ? null : r.GetDateTime(0);
        abierto = r.IsDBNull(1);
        (inicial, digitalInicial, entradas, salidas) = (r.GetDecimal(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5));
      }
      using var cmd = new FbCommand("SELECT " +
        "SUM(CASE WHEN ANULADA = 0 THEN 1 ELSE 0 END), SUM(CASE WHEN ANULADA = 0 THEN EFECTIVO ELSE 0 END), " +
        "SUM(CASE WHEN ANULADA = 0 THEN 0 ELSE 1 END), SUM(CASE WHEN ANULADA = 0 THEN 0 ELSE TOTAL END), " +
        "SUM(CASE WHEN ANULADA = 0 AND FIADO > 0 THEN 1 ELSE 0 END), SUM(CASE WHEN ANULADA = 0 THEN FIADO ELSE 0 END), " +
        "SUM(CASE WHEN ANULADA = 0 THEN DESCUENTO ELSE 0 END), SUM(CASE WHEN ANULADA = 0 THEN DIGITAL ELSE 0 END) " +
        "FROM VENTAS WHERE CAJA = @caja AND (CAST(@sucursal AS VARCHAR(20)) IS NULL OR SUCURSAL = @sucursal)", c);
      cmd.Parameters.AddWithValue("@caja", numero);
      cmd.Parameters.AddWithValue("@sucursal", (object?)sucursal ?? DBNull.Value);
      using var v = cmd.ExecuteReader();
      v.Read();
      decimal D(int i) => v.IsDBNull(i) ? 0 : v.GetDecimal(i);
      return new Downloads.SessionSummary(abrio, (int)D(0), D(1), entradas, salidas, inicial, digitalInicial, abierto, (int)D(2), D(3), (int)D(4), D(5), D(6), D(7));
    }
  }

  /// <summary>The summary of a cash session of this PC.</summary>
  internal static class LocalSession
  {
    internal static Downloads.SessionSummary Summary(int numero) => Base.Resumen(numero, null, null);
  }

  /// <summary>The branch, when the shop bills per branch (config.json: Sucursal, SucursalNombre).</summary>
  internal static class Branch
  {
    static string? Leer(string clave)
    {
      try
      {
        // The same config.json that RespaldoCompu.RutaDeLaBase() reads.
        var cfg = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (!File.Exists(cfg)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
        return doc.RootElement.TryGetProperty(clave, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;
      }
      catch { return null; }
    }

    /// <summary>The branch's code; null when the shop doesn't bill per branch.</summary>
    internal static string? Codigo => Leer("Sucursal");
    /// <summary>The branch's name.</summary>
    internal static string? Nombre => Leer("SucursalNombre") ?? Codigo;
    /// <summary>The session's summary for the branch: its own values, and the sales of the branch.</summary>
    internal static Downloads.SessionSummary Summary(CashSession caja) => Base.Resumen(caja.Numero, Codigo, caja);
  }
}

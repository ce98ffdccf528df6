using System;

namespace Downloads
{
  /// <summary>One product among the most sold of a cash session.</summary>
  public sealed record TopProduct(string Nombre, decimal Cantidad, decimal Importe);

  /// <summary>
  /// The summary of a cash session. Abrio, Ventas, VentasEfectivo, Entradas, Salidas, Inicial,
  /// DigitalInicial, Abierto and Fiado are the session's own; the cancelled sales, credit sales,
  /// discounts and digital sales only the local database knows.
  /// </summary>
  public sealed record SessionSummary(DateTime? Abrio, int Ventas, decimal VentasEfectivo, decimal Entradas, decimal Salidas,
    decimal Inicial, decimal DigitalInicial, bool Abierto, int Anuladas, decimal Anulado, int Fiados, decimal Fiado,
    decimal Descuentos, decimal VentasDigital);
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Animation;

/// <summary>La informacion del corte de caja que se imprime al cerrar la caja. Se arma a partir
/// de la caja con su numero de corte.</summary>
internal sealed record ShiftReport(int Numero, DateTime Fecha, string Cajero, Downloads.SessionSummary Resumen,
    decimal Contado, decimal Digital,
    IReadOnlyList<Downloads.TopProduct> MasVendidos)
{
    /// <summary>Por familia, lo que lleva cada una.</summary>
    public IReadOnlyList<(string Nombre, decimal Monto)> Familias { get; init; }
        = Array.Empty<(string, decimal)>();

    /// <summary>Lo que se vendio, producto por producto. Va aparte de los mas vendidos, que son
    /// solo 5.</summary>
    public IReadOnlyList<CashRegister.SoldProduct> Productos { get; init; } = Array.Empty<CashRegister.SoldProduct>();

    /// <summary>
    /// FromRecord never sets these two, so they stay false unless the caller sets them with init.
    /// </summary>
    public bool ConFamilias { get; init; }
    public bool ConProductos { get; init; }

    /// <summary>La sucursal, cuando el local cobra por sucursal y este es el corte de una. Se
    /// imprime en el encabezado.</summary>
    public string? Local { get; init; }

    public static ShiftReport FromRecord(CashRegister.CashSession caja)
    {
        // Loaded once and used both for the full product list and for the first five entries, in
        // the order the list comes back.
        List<CashRegister.SoldProduct> productos = CashRegister.Sales.Products(caja.Numero);
        // A session that has not closed yet takes the current time as its date.
        return new(caja.Numero, caja.Cerro ?? DateTime.Now, caja.Cajero,
            CashRegister.Branch.Codigo != null ? CashRegister.Branch.Summary(caja) : caja.DeOtraCaja
                ? new Downloads.SessionSummary(caja.Abrio, caja.Ventas, caja.VentasEfectivo, caja.Entradas, caja.Salidas,
                    caja.Inicial, caja.DigitalInicial, caja.Abierto, 0, 0m, 0, caja.Fiado, 0m, 0m)
                : CashRegister.LocalSession.Summary(caja.Numero),
            caja.Contado, caja.DigitalFinal,
            productos.Take(5)
                .Select(producto => new Downloads.TopProduct(producto.Nombre, producto.Cantidad, producto.Importe))
                .ToList())
        {
            // Local is filled under the same condition that picks the summary from CashRegister.Branch.
            Familias = CashRegister.Sales.Families(caja.Numero),
            Productos = productos,
            Local = CashRegister.Branch.Codigo != null ? CashRegister.Branch.Nombre : null
        };
    }
}

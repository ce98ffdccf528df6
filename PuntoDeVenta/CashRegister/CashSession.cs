using System;
using static Formatting.Strings;
#nullable enable
namespace CashRegister;

/// <summary>
/// Fila de una caja, abierta o cerrada, sea del PC actual o de otro.
/// Un número negativo marca una caja de otro PC.
/// </summary>
public sealed record CashSession(int Numero, System.DateTime? Abrio, System.DateTime? Cerro, string Cajero, int Ventas, decimal Vendido, decimal Inicial, decimal VentasEfectivo = 0, decimal Fiado = 0, decimal Entradas = 0, decimal Salidas = 0, decimal Esperado = 0, decimal Contado = 0, decimal DigitalInicial = 0, decimal DigitalFinal = 0)
{
    /// <summary>Número de la caja a la que corresponde esta fila.</summary>
    public int CajaNum { get; init; } = 0;
    /// <summary>True cuando la fila corresponde a una caja de otro PC
    /// (número negativo).</summary>
    public bool DeOtraCaja => Numero < 0;
    /// <summary>Número visible para cajas de otro PC, en lugar del
    /// número negativo interno.</summary>
    public int NumeroOrigen { get; init; } = 0;
    /// <summary>Para una caja de otro PC: true si sigue abierta allá.</summary>
    public bool AbiertoAjeno { get; init; } = false;
    /// <summary>Nombre legible de la caja, para la grilla.</summary>
    public string CajaNombre => CajaNum <= 0 ? bR() : $"{bje()}{CajaNum}";
    /// <summary>
    /// Numero 0 marks a drawer still open on this PC; rows from another PC count as open only
    /// through AbiertoAjeno.
    /// </summary>
    public bool Abierto => Numero == 0 || AbiertoAjeno;
    /// <summary>
    /// Positive is surplus, negative shortage: counted 105 against expected 100 gives 5.
    /// </summary>
    public decimal Diferencia => Contado - Esperado;
    public string Caja
    {
        get
        {
            // Open drawers are checked first, so the difference is never shown for them.
            if (Abierto) return GM();
            if (Diferencia == 0) return CXG();
            // The shortage is negated so the amount prints unsigned after its prefix: -5 shows as
            // 5.
            return Diferencia > 0 ? $"{CXf()}{Diferencia.ToString(CR())}" : $"{BTc()}{(-Diferencia).ToString(CR())}";
        }
    }
    /// <summary>
    /// Rows from another PC show NumeroOrigen rather than their internal negative number.
    /// </summary>
    public string NumeroTexto => Abierto ? Yj() : (DeOtraCaja ? NumeroOrigen.ToString() : Numero.ToString());
}

/*
 * Declares two immutable data records for dashboard widgets; in Dashboard2 every member after
 * Titulo is optional and defaults to null or false.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;

namespace Dashboard.Widgets
{
    internal record Notice(string Titulo, string Detalle, Color Color);

    /// <summary>
    /// Record equality compares the List members by reference, so two instances holding equal list
    /// contents still differ.
    /// </summary>
    internal record Dashboard2(
        string Titulo,
        List<InfoCard>? Numeros = null,
        List<LegendEntry>? Barras = null,
        List<TicketCard>? Tarjetas = null,
        string? Vacio = null,
        bool Finitas = false,
        Action<Graphics, float, float, float>? Icono = null,
        List<ShiftSummary>? Cajeros = null,
        List<Notice>? Atencion = null);
}

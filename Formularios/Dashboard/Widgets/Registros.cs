using System;
using System.Collections.Generic;
using System.Drawing;

namespace Dashboard.Widgets
{
    // Tarjeta de indicador: título, valor principal, detalle, color de acento,
    // icono dibujado a mano (g, x, y, tamaño) y acción opcional al hacer clic.
    internal sealed record InfoCard(
        string Titulo,
        string Valor,
        string Detalle,
        Color Color,
        Action<Graphics, float, float, float> Icono,
        Action Accion = null);

    // Entrada de leyenda de la gráfica: nombre, valor mostrado, parte proporcional, color e icono.
    internal sealed record LegendEntry(
        string Nombre,
        string Valor,
        float Parte,
        Color Color,
        Action<Graphics, float, float, float> Icono);

    // Tarjeta de ticket con avatar, líneas de texto, cifra grande, chip de estado
    // y, opcionalmente, cajero, dibujo propio, ancho del avatar y color de borde.
    internal sealed record TicketCard(
        string Avatar,
        Color ColorAvatar,
        string Titulo,
        string Linea1,
        string Linea2,
        string Grande,
        string Chip,
        Color ColorChip,
        int Indice,
        string Cajero = null,
        Action<Graphics, RectangleF, float> Dibujo = null,
        float AnchoAvatar = 1f,
        Color? Borde = null);

    // Resumen de turnos por cajero: cantidad de turnos, total, promedio y diferencias de cada turno.
    internal sealed record ShiftSummary(
        string Nombre,
        Color Color,
        int Turnos,
        decimal Total,
        decimal Promedio,
        List<decimal> Difs);
}

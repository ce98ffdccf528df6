namespace PuntoDeVenta.Datos;

/// <summary>El aviso de una versión nueva: dónde bajar el paquete, su tamaño y su SHA-256.</summary>
public sealed class AvisoVersion
{
    public string Url { get; set; } = "";
    public long Tamano { get; set; }
    public string Sha256 { get; set; } = "";
}

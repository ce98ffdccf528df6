namespace PuntoDeVenta.Datos;

public sealed class ArranqueSolo
{
    public string Nombre { get; set; } = "";
    public string Comando { get; set; } = "";
    public string Donde { get; set; } = "";
}

public sealed class ProgramaCompu
{
    public string Nombre { get; set; } = "";
    public string Editor { get; set; } = "";
    public string Tipo { get; set; } = "programa";
    public string Desinstalador { get; set; } = "";
    public string DesinstaladorCallado { get; set; } = "";
    public string Paquete { get; set; } = "";
    public long MB { get; set; }
    public bool Protegido { get; set; }
    /// <summary>
    /// Derived on every read, so it is true only while Arranques has at least one entry; setting
    /// Arranques to null makes this throw.
    /// </summary>
    public bool ArrancaSolo => Arranques.Count > 0;
    /// <summary>
    /// Starts empty rather than null so counting and adding need no null check.
    /// </summary>
    public List<ArranqueSolo> Arranques { get; set; } = new();
    public string Carpeta { get; set; } = "";
    public bool PorUsuario { get; set; }
    public AccionLimpieza Accion { get; set; }
    public string PorQue { get; set; } = "";
    public bool NoBorrar { get; set; }
    public string PorQueNoBorrar { get; set; } = "";
    public string ClaveRegistro { get; set; } = "";
    public string Vista { get; set; } = "";
    public string Icono { get; set; } = "";
}

public sealed class ResultadoLimpieza
{
    /// <summary>
    /// Hechos and Fallas start empty, so a run with nothing done still reports zero counts.
    /// </summary>
    public List<string> Hechos { get; set; } = new();
    public List<string> Fallas { get; set; } = new();
    public double MemoriaAntes { get; set; }
    public double MemoriaDespues { get; set; }
    /// <summary>
    /// Before and after counts are kept side by side so the change made by a run can be compared.
    /// </summary>
    public int ArranquesAntes { get; set; }
    public int ArranquesDespues { get; set; }
}

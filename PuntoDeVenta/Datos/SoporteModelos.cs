using System.Text.Json;

namespace PuntoDeVenta.Datos;

/// <summary>Qué se hace con un programa: solo mirarlo, sacarlo del arranque o desinstalarlo.</summary>
public enum AccionLimpieza { Ver, Normalizar, Desinstalar }

/// <summary>Un programa del inventario: editor + tipo + desinstalador + acción recomendada.</summary>
public sealed class ProgramaCompu
{
    public string Nombre { get; set; } = "";
    public string Editor { get; set; } = "";
    /// <summary>
    /// The default type is "programa" when none is set.
    /// </summary>
    public string Tipo { get; set; } = "programa";
    public string Desinstalador { get; set; } = "";
    public string DesinstaladorCallado { get; set; } = "";
    public string Paquete { get; set; } = "";
    /// <summary>
    /// The size is counted in whole megabytes.
    /// </summary>
    public long MB { get; set; }
    public string Carpeta { get; set; } = "";
    public List<ArranqueSolo> Arranques { get; set; } = new();
    /// <summary>
    /// Derived from Arranques, so it is not a separate stored value.
    /// </summary>
    public bool ArrancaSolo => Arranques.Count > 0;
    public bool PorUsuario { get; set; }
    public string PorQue { get; set; } = "";
    public string ClaveRegistro { get; set; } = "";
    public string Vista { get; set; } = "";
    public string Icono { get; set; } = "";
    /// <summary>
    /// NoBorrar comes with its reason in PorQueNoBorrar and is kept separate from Protegido.
    /// </summary>
    public bool NoBorrar { get; set; }
    public string PorQueNoBorrar { get; set; } = "";
    public bool Protegido { get; set; }
    public AccionLimpieza Accion { get; set; }
}

public sealed class ArranqueSolo
{
    public string Nombre { get; set; } = "";
    public string Comando { get; set; } = "";
    public string Donde { get; set; } = "";
}

/// <summary>Pedido del admin hacia el cliente.</summary>
public sealed class PedidoAdmin
{
    public string Nombre { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Vista { get; set; } = "";
    public string Arranque { get; set; } = "";
    public string Donde { get; set; } = "";
    public AccionLimpieza Accion { get; set; }
}

/// <summary>Lo que hizo una limpieza, para el informe.</summary>
public sealed class ResultadoLimpieza
{
    /// <summary>
    /// Memory is measured before and after cleaning, and startup entries are counted the same way,
    /// so the report can show the difference.
    /// </summary>
    public double MemoriaAntes { get; set; }
    public double MemoriaDespues { get; set; }
    public int ArranquesAntes { get; set; }
    public int ArranquesDespues { get; set; }
    /// <summary>
    /// What was done and what failed are kept in separate lists so a failure does not hide the
    /// successful steps.
    /// </summary>
    public List<string> Hechos { get; set; } = new();
    public List<string> Fallas { get; set; } = new();
}

// Ejemplo: la biblioteca contra el servidor de prueba de stubs/Nube (ya andando en la dirección dada):
// un sondeo del soporte y un intento de copia diaria.
using PuntoDeVenta.Datos;

var nube = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";
RespaldoCompu.NubeUrl = nube;
RespaldoCompu.NubeClave = "clave-publica";
Environment.SetEnvironmentVariable("VF_RESPALDO_WORKER", nube);
// Sin el programa abierto, la base es la copia de la que nombra config.json.
RespaldoCompu.ArmarBase = RespaldoCompu.BaseSinPrograma;
SoporteSesion.Anotar = t => Console.WriteLine("  soporte: " + t);
SoporteSesion.MostrarPedido = responder => { Console.WriteLine("  hay un pedido de soporte: no se acepta"); responder(false); };

var equipo = ControlRemoto.CodigoEquipo();
Console.WriteLine($"Equipo {equipo}, nube {nube}");
Console.WriteLine("Sondeo del soporte: " + (await SoporteSesion.Sondear() ?? "(sin resumen)"));
try { Console.WriteLine("Copia diaria: " + await RespaldoCompu.Subir(equipo, "ejemplo")); }
catch (Exception ex) { Console.WriteLine("Copia diaria: " + ex.Message); }

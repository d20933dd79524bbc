/*
 * Names three import modes that a caller chooses between.
 */
namespace Punto_de_Venta.Servicios;

public enum ModoImportacion
{
    CrearYActualizar,
    SoloNuevos,
    SumarStockYCrear
}

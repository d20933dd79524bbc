using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Estado de consumo del free tier de Gemini para el modelo principal configurado.
/// </summary>
public sealed class EstadoCuotaGemini
{
    /// <summary>
    /// Every property is init-only, so a built status never changes after construction.
    /// </summary>
    public string Modelo { get; init; } = string.Empty;
    public int PeticionesHoy { get; init; }
    public int LimiteDiarioEstimado { get; init; }
    public int RestantesEstimados { get; init; }
    public double PorcentajeRestante { get; init; }
    public int TokensHoy { get; init; }
    public bool LimiteAgotado { get; init; }
}

using System.Text.Json;

namespace Guardian.Core.Ipc;

/// <summary>
/// Payload wire de BrowserSignalReport_v1 para la extensión nativa Firefox.
/// </summary>
/// <param name="Category">Categoría canónica del dominio (por ejemplo: marketplace, live_stream, unknown).</param>
/// <param name="OccurredAt">Fecha y hora de la observación.</param>
/// <param name="Confidence">Confianza de la observación.</param>
/// <param name="DomainHost">Host del dominio (opcional).</param>
/// <param name="Url">URL completa de origen (opcional).</param>
/// <param name="PageTitle">Título de página de origen (opcional).</param>
/// <param name="MatchMethod">Método de coincidencia si aplica (opcional).</param>
/// <param name="EventId">Identificador único opcional de la observación de origen.</param>
/// <param name="Source">Canal que originó la señal (opcional).</param>
/// <param name="IsFullscreen">Indica si la pestaña está en pantalla completa cuando se observó la señal.</param>
/// <param name="SoftBlockAttempted">True cuando se aplicó un intento de bloqueo blando.</param>
/// <param name="WindowKey">Clave opaca de la ventana del navegador de origen (opcional).</param>
public sealed record BrowserSignalReportPayload(
    string Category,
    DateTimeOffset OccurredAt,
    double Confidence,
    string? DomainHost = null,
    string? Url = null,
    string? PageTitle = null,
    string? MatchMethod = null,
    Guid? EventId = null,
    string? Source = null,
    bool IsFullscreen = false,
    bool SoftBlockAttempted = false,
    string? WindowKey = null);

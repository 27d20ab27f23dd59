/*
 * Defines the data types for device lookups. DeviceSpecs carries specification fields as text plus
 * a release year and can flatten them into labeled rows for display. DeviceInfo pairs a brand with
 * a model.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace PelraLio.Services;

/// <summary>
/// Resultado de uma busca de especificações de dispositivo.
/// </summary>
public sealed class DeviceSpecs
{
    /// <summary>
    /// Every text field defaults to an empty string, which counts as absent. HasData treats a spec
    /// as usable only when Ram or Cpu is non-empty, so a spec holding only a screen size reports no
    /// data.
    /// </summary>
    public string Ram { get; init; } = string.Empty;
    public string Cpu { get; init; } = string.Empty;
    public string Gpu { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public string Screen { get; init; } = string.Empty;
    public string Resolution { get; init; } = string.Empty;
    public string RefreshRate { get; init; } = string.Empty;
    public string Battery { get; init; } = string.Empty;
    public string Charging { get; init; } = string.Empty;
    public string RearCamera { get; init; } = string.Empty;
    public string FrontCamera { get; init; } = string.Empty;
    public string Os { get; init; } = string.Empty;
    public string Weight { get; init; } = string.Empty;
    public string Dimensions { get; init; } = string.Empty;
    public string Connectivity { get; init; } = string.Empty;
    /// <summary>
    /// Zero means the year is unknown, and it is then left out of the display list.
    /// </summary>
    public int Year { get; init; }

    /// <summary>
    /// Verifica se o spec tem dados utilizáveis.
    /// </summary>
    public bool HasData => !string.IsNullOrEmpty(Ram) || !string.IsNullOrEmpty(Cpu);

    /// <summary>
    /// Retorna o spec como texto amigável para exibir na UI.
    /// </summary>
    public List<(string Label, string Value)> ToDisplayList()
    {
        // Rows follow a fixed order with the processor first, and a field is added only when it is
        // non-empty. For example, a spec with only Cpu set and Year 0 yields a single row labeled
        // Processador.
        var list = new List<(string, string)>();
        if (!string.IsNullOrEmpty(Cpu)) list.Add(("Processador", Cpu));
        if (!string.IsNullOrEmpty(Ram)) list.Add(("Memória RAM", Ram));
        if (!string.IsNullOrEmpty(Storage)) list.Add(("Armazenamento", Storage));
        if (!string.IsNullOrEmpty(Gpu)) list.Add(("GPU", Gpu));
        if (!string.IsNullOrEmpty(Screen)) list.Add(("Tela", Screen));
        if (!string.IsNullOrEmpty(Resolution)) list.Add(("Resolução", Resolution));
        if (!string.IsNullOrEmpty(RefreshRate)) list.Add(("Taxa de atualização", RefreshRate));
        if (!string.IsNullOrEmpty(Battery)) list.Add(("Bateria", Battery));
        if (!string.IsNullOrEmpty(Charging)) list.Add(("Carregamento", Charging));
        if (!string.IsNullOrEmpty(RearCamera)) list.Add(("Câmera traseira", RearCamera));
        if (!string.IsNullOrEmpty(FrontCamera)) list.Add(("Câmera frontal", FrontCamera));
        if (!string.IsNullOrEmpty(Os)) list.Add(("Sistema", Os));
        if (!string.IsNullOrEmpty(Weight)) list.Add(("Peso", Weight));
        if (!string.IsNullOrEmpty(Dimensions)) list.Add(("Dimensões", Dimensions));
        // The year sits between dimensions and connectivity in that order, and only positive
        // values appear.
        if (Year > 0) list.Add(("Lançamento", Year.ToString()));
        if (!string.IsNullOrEmpty(Connectivity)) list.Add(("Conectividade", Connectivity));
        return list;
    }
}

/// <summary>
/// Simple pair of brand and model, both defaulting to empty strings and settable only during
/// initialization.
/// </summary>
public sealed class DeviceInfo
{
    public string Brand { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
}

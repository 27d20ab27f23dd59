namespace PelraLio.Services;

/// <summary>
/// Models that share one screen protector, under the shop's code for it ("P001", "P002", …).
/// </summary>
public class ScreenProtectorGroup
{
    public string Code { get; set; } = string.Empty;
    // A null in a hand-edited file becomes an empty list, so searches never meet a null.
    public List<string> Models { get => _models; set => _models = value ?? []; }
    private List<string> _models = [];
}

/// <summary>
/// The content of LocalApplicationData/PelraLio/screen_protector_compat.json, written by
/// ScreenProtectorCompatService in camelCase: {version, updatedAt, groups: [{code, models}]}.
/// </summary>
public class ScreenProtectorDb
{
    public string Version { get; set; } = "1.0";
    /// <summary>Date of the last save, "yyyy-MM-dd".</summary>
    public string UpdatedAt { get; set; } = string.Empty;
    public List<ScreenProtectorGroup> Groups { get => _groups; set => _groups = value ?? []; }
    private List<ScreenProtectorGroup> _groups = [];
}

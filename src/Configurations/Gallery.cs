namespace IxlaVo.AspNetCore.Configurations;

/// <summary>
/// Gallery configuration by appsettings.json [Gallery] section
/// </summary>
public class Gallery
{
    public string? Path { get; set; }
    /// <summary>
    /// Space-separated extensions without the leading dot, matched against the lower-cased request
    /// file name.
    /// </summary>
    public string? Extensions { get; set; }
    public bool UseSeafile { get; set; }
}

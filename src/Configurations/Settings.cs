namespace IxlaVo.AspNetCore.Configurations;

/// <summary>
/// General configuration by appsettings.json [Settings] section
/// </summary>
public class Settings
{
    /// <summary>
    /// Role of the users that edit raw content on pages
    /// </summary>
    public string? EditorRole { get; set; }
}

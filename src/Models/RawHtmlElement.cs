namespace IxlaVo.AspNetCore.Models;

/// <summary>
/// Rawcontent TagHelper model
/// </summary>
public class RawHtmlElement
{
    /// <summary>
    /// Place is read by ContentSlugHelper as 1 after, 2 before, 3 replacing the tag content. Other
    /// values add nothing.
    /// </summary>
    public string? Slug { get; set; }

    /// <summary>
    /// Where to add the Html
    /// </summary>
    public Int32 Place { get; set; }

    /// <summary>
    /// Raw html to render
    /// </summary>
    public string? Html { get; set; }

}

namespace IxlaVo.AspNetCore.Extensions;

public static class HtmlHelperExtensions
{
    /// <summary>
    /// Page URL that raw content is registered under: the request path
    /// </summary>
    public static string GetCanonicalUrl(HttpContext context)
    {
        return context.Request.Path;
    }
}

using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.Gallery;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace IxlaVo.AspNetCore.Mvc.Filters;

/// <summary>
/// Add a page/controller/area to allow ManagedData usage : Contents and Gallery
/// </summary>
public class ManagedPage : Attribute, IActionFilter
{
    /// <summary>
    /// When empty, this is filled from the canonical URL on the first executed action and kept for
    /// the life of this instance.
    /// </summary>
    private string? _url;
    private readonly IRawContent _raw;
    private readonly IGallery _gallery;

    /// <summary>
    /// Constructor injecting by depedency
    /// </summary>
    /// <param name="url"></param>
    public ManagedPage(IManagedPageInjectorFactory factory, IRawContent raw, IGallery gallery, string url = "")
    {
        _url = url;
        _raw = raw;
        _gallery = gallery;
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
        // Only MVC Controllers get ViewData; API controllers are skipped. The tag helpers read
        // ViewData["rawcontent"] and ViewData["images"], so the injector Names must match those
        // keys.
        Controller? controller = context.Controller as Controller;
        if (controller != null)
        {
            if (String.IsNullOrEmpty(_url))
            {
                _url = HtmlHelperExtensions.GetCanonicalUrl(context.HttpContext);
            }
            // Raw content enrichment
            controller.ViewData[_raw.Name] = _raw.GetPageContent(_url!);

            // Gallery enrichment
            controller.ViewData[_gallery.Name] = _gallery.GetImageItems();

        }
    }

    /// <summary>
    /// Action executing handler
    /// </summary>
    /// <param name="context">ActionExecutingContext</param>
    public void OnActionExecuting(ActionExecutingContext context)
    {
    }

}

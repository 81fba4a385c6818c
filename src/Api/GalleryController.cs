using IxlaVo.AspNetCore.Services.Gallery;
using IxlaVo.AspNetCore.Services.Images;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IxlaVo.AspNetCore.Api;

/// <summary>
/// Endpoint for gallery management
/// </summary>
[ApiController]
[Route("{lang:lang}/api/[controller]", Order = 1003)]
[Route("api/[controller]", Order = 1004)]
public class GalleryController : ControllerBase
{
    public readonly IGallery _gallery;
    public GalleryController(IGallery gallery)
    {
        _gallery = gallery;
    }

    /// <summary>
    /// Paged list of images by search term
    /// </summary>
    /// <param name="search">Search term within the slug or the description</param>
    /// <param name="page">Page number, starting at 1</param>
    /// <param name="pagelen">Images per page</param>
    /// <returns></returns>
    [HttpGet]
    public IActionResult Get(string search = "", int page = 1, int pagelen = 10)
    {
        IEnumerable<Image> images;

        if (String.IsNullOrEmpty(search))
        {
            images = _gallery.GetAllImages();
        }
        else
        {
            // Matching is case-sensitive, and a null Description only rules out the description
            // half of the test.
            images = _gallery.GetAllImages().Where(x => x.Slug.Contains(search) || x.Description != null && x.Description.Contains(search));
        }

        // lastpage turns true once this page reaches the total: page 2 with pagelen 10 covers 20
        // items, so 20 or fewer matches make it last. An empty Description shows the Slug instead.
        return new ObjectResult(new
        {
            list = images.OrderBy(x => x.Slug).Skip((page - 1) * pagelen).Take(pagelen).Select(s => new KeyValuePair<string, string>(s.Slug, String.IsNullOrEmpty(s.Description) ? s.Slug : s.Description)),
            lastpage = (page - 1) * pagelen + pagelen >= images.Count()
        });

    }
}

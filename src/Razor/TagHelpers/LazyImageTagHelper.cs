/*
 * Rewrites img tags marked with "slug" or "lazy". A slug src is resolved to its gallery file
 * through the slug-to-file map in ViewData["images"], with any query string kept. A lazy image
 * moves the resolved address to data-src, gets a placeholder src and a leading "lazy" class. Both
 * marker attributes are always removed, even when the tag has no src.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Razor.TagHelpers;

/// <summary>
/// Adds Lazy and Slug funcionalities the basic Image TagHelper
/// </summary>
[HtmlTargetElement("img", Attributes = "lazy" )]
[HtmlTargetElement("img", Attributes = "slug" )]
public class LazyImageTagHelper: TagHelper
{
    private readonly IGallery _gallery;
    private readonly IWebHostEnvironment _env;
    private readonly Gallery _conf;

    public LazyImageTagHelper(IGallery gallery, IWebHostEnvironment env, IOptions<Gallery> conf)
    {
        _gallery = gallery;
        _env = env;
        _conf = conf.Value;
    }

    [ViewContext]
    public Microsoft.AspNetCore.Mvc.Rendering.ViewContext ViewContext { get; set; }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        if (context.AllAttributes["src"] != null)
        {

            bool slug = context.AllAttributes["slug"] != null;
            bool lazy = context.AllAttributes["lazy"] != null;

            // Filename with extension
            string src = context.AllAttributes["src"].Value.ToString().Split("?").First();

            // Path and Query split
            string[] srcParts= context.AllAttributes["src"].Value.ToString().Split("?");

            // Slug
            if (slug)
            {
                // Example: src "sunset?w=640", Path "gallery" and images["sunset"] = "sunset.jpg"
                // give "/gallery/sunset.jpg?w=640"; data-slug keeps "sunset?w=640".
                if (ViewContext.ViewData["images"] is Dictionary<string, string> images)
                {
                    if ( images.TryGetValue(src, out var o))
                    {
                        src = (srcParts.Length == 1 ? "/" + _conf.Path + "/" + o : $"/{_conf.Path}/{o}?{srcParts.Last()}");
                        output.Attributes.Add("data-slug", context.AllAttributes["src"].Value);
                    }
                }
            }
                

            // Lazy
            if (lazy)
            {
                // "~" is stripped because the written address is not app-root resolved.
                output.Attributes.Add("data-src", src.Replace("~",""));
                output.Attributes.RemoveAll("src");
                output.Attributes.Add("src", "/images/empty.png");
                // Update original class def.
                string oldclass = "";
                if (context.AllAttributes["class"] != null)
                {
                    oldclass = string.Join(" ", context.AllAttributes["class"].Value.ToString()!.Split(' ').Where(c => c != "lazy"));
                    output.Attributes.RemoveAll("class");
                }
                // Old classes lose any "lazy" entry first, so class "lazy big" ends as "lazy big"
                // instead of doubling it.
                string classDef = ("lazy " + oldclass).Trim();
                output.Attributes.Add("class", classDef);
            }
            else
            {
                output.Attributes.RemoveAll("src");
                output.Attributes.Add("src", src.Replace("~", ""));
            }
        }
        // Runs outside the src check so the markers never reach the rendered HTML.
        output.Attributes.RemoveAll("lazy");
        output.Attributes.RemoveAll("slug");
    }
}

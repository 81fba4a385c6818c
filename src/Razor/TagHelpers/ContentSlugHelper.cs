/*
 * Fills elements marked with a content-slug attribute from the raw content dictionary that the
 * page left in ViewData, placing the stored HTML after, before or instead of the element's own
 * content. Editors can trigger a rebuild of a slug's record through a query key, and every editor
 * view also marks the element editable and emits a script holding its original markup. The marker
 * attribute is always swapped for a data-content attribute.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Extensions;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;

namespace IxlaVo.AspNetCore.Razor.TagHelpers;

/// <summary>
/// Provides content replacement from Raw object
/// </summary>
[HtmlTargetElement(Attributes = ContentSlugHelper.SlugAttribute)]
public class ContentSlugHelper: TagHelper
{
    internal const string SlugAttribute = "content-slug";
    private readonly IRawContent _raw;
    private readonly Settings _settings;

    public ContentSlugHelper(IRawContent raw, IOptions<Settings> settings)
    {
        _raw = raw;
        _settings = settings.Value;
    }


    [ViewContext]
    public Microsoft.AspNetCore.Mvc.Rendering.ViewContext ViewContext { get; set; }

    /// <summary>
    /// Dictionary slug key containing Title and Html value properties
    /// </summary>
    [HtmlAttributeName(SlugAttribute)]
    public string? Slug { get; set; }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        // A rebuild runs only when the query holds RebuildKey, the user is in EditorRole and the
        // slug passes IsSlug; it is called with the request path.
        if (ViewContext.HttpContext.Request.Query[_raw.RebuildKey].Count > 0 && ViewContext.HttpContext.User.IsInRole(_settings.EditorRole) && Slug.IsSlug())
        {
            string url = ViewContext.HttpContext.Request.Path;
            _raw.Init(Slug, url);
        }

        // Child content is rendered synchronously before any change, so the editor script below
        // carries the page's own markup, not the stored HTML.
        string content = output.GetChildContentAsync().Result.GetContent();

        if (ViewContext.ViewData["rawcontent"] != null)
        {

            var da = ViewContext.ViewData["rawcontent"] as Dictionary<string, Models.RawHtmlElement>;

            if (da != null)
            {

                // Get slug
                if (da.TryGetValue(Slug, out var o))
                {
                    if (o != null && !String.IsNullOrEmpty(o.Html))
                    {
                        // Place 1 appends after the content, 2 inserts before it, 3 replaces it;
                        // any other value leaves the element unchanged.
                        switch (o.Place)
                        {
                            case 1: // After content
                                output.PostContent.AppendHtml(o.Html);
                                break;

                            case 2: // Before content
                                output.PreContent.AppendHtml(o.Html);
                                break;
                            case 3: // Replace content
                                output.Content.SetHtmlContent(o.Html);
                                break;
                        }
                    }
                }
            }
        }
        // Edit form
        if (!string.IsNullOrEmpty(_settings.EditorRole) && ViewContext.HttpContext.User.IsInRole(_settings.EditorRole))
        {
            // Removes "editable" before adding it once: class "box editable" becomes "box
            // editable", and a missing class becomes "editable".
            string classValue = context.AllAttributes["class"] == null ? string.Empty : string.Join(" ", context!.AllAttributes["class"].Value.ToString()!.Split(' ').Where(c => c != "editable"));
            classValue += " editable";
            output.Attributes.RemoveAll("class");
            output.Attributes.Add("class", classValue.Trim());
            output.PostContent.AppendFormat("<script>_rawcontent['{0}'] = '{1}';</script>", Slug, System.Net.WebUtility.HtmlDecode(content));
        }

        // Swapping the marker for data-content lets client code find the slug after rendering.
        output.Attributes.RemoveAll(SlugAttribute);
        output.Attributes.Add("data-content", Slug);
    }
}

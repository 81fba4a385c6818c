/*
 * Turns any element that carries a background-image attribute into a lazy-loading placeholder. The
 * slug is looked up in a slug-to-file-name dictionary taken from ViewData under the key images.
 * When the slug is found, the file's URL under the gallery path goes into data-background-image.
 * The slug is always copied to data-content.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;


namespace IxlaVo.AspNetCore.Razor.TagHelpers
{
    [HtmlTargetElement(Attributes = "background-image")]
    public class BackgroundImageTagHelper : TagHelper
    {
        private readonly Settings _settings;
        private readonly IGallery _gallery;
        private readonly Configurations.Gallery _gallerySettings;
        public BackgroundImageTagHelper(IOptions<Settings> settings, IGallery gallery, IOptions<Configurations.Gallery> gallerySettings)
        {
            _settings = settings.Value;
            _gallery = gallery;
            _gallerySettings = gallerySettings.Value;
        }

        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; } = default!;

        [HtmlAttributeName("background-image")]
        public string? ImageSlug { get; set; }


        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            base.Process(context, output);

            // Existing class tokens are kept except lazy, which is added back in front so it
            // appears once: class "hero lazy" becomes "lazy hero", and no class at all becomes
            // "lazy".
            string imageClass = output.Attributes["class"] == null ? "" : string.Join(" ", output.Attributes["class"].Value!.ToString()!.Split(' ').Where(c => c != "lazy"));
            var images = ViewContext.ViewData["images"] as Dictionary<string, string>;

            string file;
            // Without a dictionary or a matching slug, no data-background-image is added, but the
            // class and data-content attributes are still written.
            if (images != null && images.TryGetValue(ImageSlug!, out file!))
            {
                output.Attributes.Add("data-background-image", "/" + _gallerySettings.Path + "/" + file);
            }

            output.Attributes.RemoveAll("background-image");
            output.Attributes.RemoveAll("class");
            output.Attributes.Add("class", ("lazy " + imageClass).Trim());
            output.Attributes.Add("data-content", ImageSlug);
        }
    }
}

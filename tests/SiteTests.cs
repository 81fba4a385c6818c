/*
 * Checks the example site's routing and page output: the gallery API with no prefix and with a
 * two-letter language prefix, and page tags that resolve image slugs to gallery URLs.
 */
using System.Net;
using System.Text.Json;

namespace ManagedPages.Tests;

[Collection("site")]
public class SiteTests(Site site)
{
    [Fact]
    public async Task Gallery_api_answers_under_both_routes_and_only_for_a_language_code()
    {
        var client = site.CreateClient();
        foreach (var url in new[] { "/api/gallery", "/en/api/gallery" })
        {
            var json = JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;
            Assert.Equal(JsonValueKind.Array, json.GetProperty("list").ValueKind);
            Assert.Equal(JsonValueKind.True, json.GetProperty("lastpage").ValueKind);
        }
        // "english" is not a two-letter code, so no route matches it.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/english/api/gallery")).StatusCode);
    }

    [Fact]
    public async Task Page_tag_helpers_resolve_image_slugs_through_the_managed_page_map()
    {
        var logo = site.Gallery.AddImage("Logo", "png", 10, "logo")!;
        var hero = site.Gallery.AddImage("Hero", "png", 10, "hero")!;

        var html = await site.CreateClient().GetStringAsync("/");

        // logo renders lazily with a placeholder src. hero?w=300 keeps the width query in its src,
        // and data-content "hero" becomes a background image.
        Assert.Contains($"<img alt=\"logo\" data-slug=\"logo\" data-src=\"/gallery/{logo.FileName}\" src=\"/images/empty.png\" class=\"lazy\" />", html);
        Assert.Contains($"<img alt=\"hero\" data-slug=\"hero?w=300\" src=\"/gallery/{hero.FileName}?w=300\" />", html);
        Assert.Contains($"<div data-background-image=\"/gallery/{hero.FileName}\" class=\"lazy hero\" data-content=\"hero\"></div>", html);
        // Both images are removed so they do not stay in the shared database for later tests.
        site.Gallery.RemoveImage(logo.Id);
        site.Gallery.RemoveImage(hero.Id);
    }
}

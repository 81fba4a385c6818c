/*
 * Exercises the gallery service and its HTTP endpoints on the shared Site fixture: creating
 * images, slug rules, width variants on disk, importing from a folder, the slug and id maps, file
 * serving, and the paged search API. Site empties the tables once per run, not once per test. Each
 * test therefore works with slugs that no other test uses.
 */
using System.Net;
using System.Text.Json;
using ImageMagick;

namespace ManagedPages.Tests;

[Collection("site")]
public class GalleryTests(Site site)
{
    [Fact]
    public void Caption_image_is_written_at_its_size_and_read_back()
    {
        // The image read back keeps its 320x200 size and slug. Its URL is the gallery folder plus
        // the PNG file name.
        var image = site.Gallery.Create("caption", "Hello", 320, 200)!;

        var read = site.Gallery.GetImage(image.Id)!;
        Assert.Equal((320, 200), (read.Width, read.Height));
        Assert.Equal("caption", read.Slug);
        Assert.Equal("gallery/" + image.FileName, site.Gallery.GetImageUrl("caption"));
        Assert.EndsWith(".png", image.FileName);
    }

    [Fact]
    public void Busy_slugs_are_refused_and_remove_takes_row_file_and_variants()
    {
        var first = site.Gallery.Create("first", "First", 500, 100)!;
        // With an empty slug, the service takes the image Id as the slug.
        var second = site.Gallery.AddImage("Second", "png", 10, "")!;
        Assert.Equal(second.Id.ToString(), second.Slug);
        // "first" is taken, so adding with it gives null.
        Assert.Null(site.Gallery.AddImage("Again", "png", 10, "first"));
        // Renaming to a busy slug does not fail; the image just keeps its old slug.
        Assert.Equal(second.Slug, site.Gallery.UpdateImage(second.Id, "Second", "first")!.Slug);
        Assert.Equal("renamed", site.Gallery.UpdateImage(second.Id, "Renamed", "renamed")!.Slug);
        // first is the only image with a 200 variant, so removing it must also remove the 200
        // folder.
        site.Gallery.AddOrUpdateVariant(first.Id, 200);

        Assert.True(site.Gallery.RemoveImage(first.Id));

        Assert.Null(site.Gallery.GetImage(first.Id));
        Assert.False(File.Exists(Path.Combine(site.GalleryPath, first.FileName!)));
        Assert.False(Directory.Exists(Path.Combine(site.GalleryPath, "200")));
        // The row is already gone, so a second removal returns false.
        Assert.False(site.Gallery.RemoveImage(first.Id));
    }

    [Fact]
    public void Width_variant_keeps_the_aspect_ratio_and_is_listed_until_removed()
    {
        var image = site.Gallery.Create("wide", "Wide", 1000, 750)!;

        // 1000x750 scaled to width 400 keeps the 4:3 ratio, giving 400x300. The file is written
        // under a folder named by the width, with the same file name.
        Assert.Equal(image.Id, site.Gallery.AddOrUpdateVariant(image.Id, 400)!.Id);

        using (var variant = new MagickImage(Path.Combine(site.GalleryPath, "400", image.FileName!)))
            Assert.Equal((400u, 300u), (variant.Width, variant.Height));
        // Width 400 is listed only while some image has a 400 variant, and this image is the only
        // one. That is why the count is 1 here and 400 drops out after RemoveVariant.
        Assert.Contains(400, site.Gallery.AllowedWidths());
        Assert.Equal([400], site.Gallery.ExistingWidths(image.Id));
        Assert.Equal(1, site.Gallery.GetImagesCountInWidth(400));
        Assert.Equal([image.FileName], site.Gallery.GetFilesInWidth(400));

        site.Gallery.RemoveVariant(image.Id, 400);

        Assert.DoesNotContain(400, site.Gallery.AllowedWidths());
        Assert.Empty(site.Gallery.ExistingWidths(image.Id));
    }

    [Fact]
    public void Import_takes_files_by_name_or_id_and_force_replaces_a_busy_slug()
    {
        // Files placed in the gallery's import folder are what ImportImages reads.
        var import = Directory.CreateDirectory(Path.Combine(site.GalleryPath, "import")).FullName;
        void Put(string name, uint width)
        {
            using var picture = new MagickImage(MagickColors.Red, width, 30);
            picture.Write(Path.Combine(import, name));
        }
        Put("imported.png", 40);
        Put("plain.jpg", 50);

        // With true, the slug is the file name without its extension ("imported", "plain"). An
        // empty result means no file reported a status.
        Assert.Empty(site.Gallery.ImportImages(true, false));

        var imported = site.Gallery.GetAllImages().Single(i => i.Slug == "imported");
        Assert.Equal(40, imported.Width);
        Assert.True(File.Exists(Path.Combine(site.GalleryPath, imported.FileName!)));
        Assert.Single(site.Gallery.GetAllImages(), i => i.Slug == "plain");

        // Writing imported.png again, now 60 wide, clashes with the existing slug. Without force
        // it reports "Slug is busy"; with force the same Id takes the new width, and the import
        // folder is left empty.
        Put("imported.png", 60);
        Assert.Equal("Slug is busy", site.Gallery.ImportImages(true, false).Single().Status);
        Assert.Empty(site.Gallery.ImportImages(true, true));
        Assert.Equal(60, site.Gallery.GetImage(imported.Id)!.Width);
        Assert.Empty(Directory.GetFiles(import));

        Put("byid.png", 20);
        // With false, the slug is the new Id and the file name becomes the description.
        site.Gallery.ImportImages(false, false);
        var byId = site.Gallery.GetAllImages().Single(i => i.Description == "byid.png");
        Assert.Equal(byId.Id.ToString(), byId.Slug);
    }

    [Fact]
    public void Slug_map_and_id_map_are_kept_apart()
    {
        var image = site.Gallery.AddImage("Mapped", "png", 10, "mapped")!;

        // The map for "/" is keyed by image Id, while the map with no argument is keyed by slug.
        // Both give the file name.
        Assert.Equal(image.FileName, site.Gallery.GetImageItems("/")[image.Id.ToString()]);
        Assert.DoesNotContain("mapped", site.Gallery.GetImageItems("/").Keys);
        Assert.Equal(image.FileName, site.Gallery.GetImageItems()["mapped"]);
    }

    [Fact]
    public async Task Middleware_serves_files_by_name_slug_and_width_with_cache_headers()
    {
        // A 600-wide original with one 300-wide variant.
        var image = site.Gallery.Create("served", "Served", 600, 100)!;
        site.Gallery.AddOrUpdateVariant(image.Id, 300);
        var client = site.CreateClient();
        var url = "/gallery/" + image.FileName;
        async Task<uint> Width(HttpRequestMessage request)
        {
            var response = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var served = new MagickImage(await response.Content.ReadAsByteArrayAsync());
            return served.Width;
        }

        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        // The long Expires header and the ETag let a conditional request come back 304 Not
        // Modified.
        Assert.True(response.Content.Headers.Expires > DateTimeOffset.UtcNow.AddDays(364));
        var etag = response.Headers.GetValues("ETag").Single();
        var conditional = new HttpRequestMessage(HttpMethod.Get, url);
        conditional.Headers.TryAddWithoutValidation("If-None-Match", etag);
        Assert.Equal(HttpStatusCode.NotModified, (await client.SendAsync(conditional)).StatusCode);

        // A requested width of 250 gets the 300 variant. A width of 700, wider than any variant,
        // gets the 600 original. A _w cookie works like the w query, and the slug path serves the
        // original.
        Assert.Equal(300u, await Width(new(HttpMethod.Get, url + "?w=250")));
        Assert.Equal(600u, await Width(new(HttpMethod.Get, url + "?w=700")));
        var cookie = new HttpRequestMessage(HttpMethod.Get, url);
        cookie.Headers.Add("Cookie", "_w=250");
        Assert.Equal(300u, await Width(cookie));
        Assert.Equal(600u, await Width(new(HttpMethod.Get, "/gallery/slug/served")));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/gallery/missing.png")).StatusCode);
    }

    [Fact]
    public async Task Api_pages_the_images_that_match_the_search()
    {
        // Twenty-five images, paged-00 to paged-24, with empty descriptions, plus one found only
        // by its description.
        for (int i = 0; i < 25; i++)
            site.Gallery.AddImage("", "png", 10, $"paged-{i:00}");
        site.Gallery.AddImage("found by its description", "png", 10, "described");
        var client = site.CreateClient();
        async Task<JsonElement> Get(string query) =>
            JsonDocument.Parse(await client.GetStringAsync("/api/gallery?" + query)).RootElement;

        // Page 1 starts at paged-00, and page 3 of 10 holds the last 5 of 25 with lastpage set to
        // true.
        var first = await Get("search=paged-&page=1&pagelen=10");
        Assert.Equal("paged-00", first.GetProperty("list")[0].GetProperty("key").GetString());
        Assert.Equal(10, first.GetProperty("list").GetArrayLength());
        Assert.False(first.GetProperty("lastpage").GetBoolean());
        var last = await Get("search=paged-&page=3&pagelen=10");
        Assert.Equal(5, last.GetProperty("list").GetArrayLength());
        Assert.True(last.GetProperty("lastpage").GetBoolean());

        // Search also matches descriptions; each list entry gives the slug as key and the
        // description as value.
        var described = (await Get("search=its description")).GetProperty("list").EnumerateArray().Single();
        Assert.Equal("described", described.GetProperty("key").GetString());
        Assert.Equal("found by its description", described.GetProperty("value").GetString());
    }
}

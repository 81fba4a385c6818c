/*
 * Checks raw content end to end: how Place puts Html into the rendered home page, editor rendering
 * with ?rebuild, the manager's queries, and the injector factory. Raw resolves IRawContent from
 * the site's root services.
 */
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.Extensions.DependencyInjection;

namespace ManagedPages.Tests;

[Collection("site")]
public class RawContentTests(Site site)
{
    IRawContent Raw => site.Services.GetRequiredService<IRawContent>();

    /// <summary>
    /// Place 0 leaves the h1 as it is; 1 appends the Html, 2 prepends it, and 3 replaces the
    /// content.
    /// </summary>
    [Theory]
    [InlineData(0, "<h1 data-content=\"welcome\">Welcome</h1>")]
    [InlineData(1, "<h1 data-content=\"welcome\">Welcome<em>news</em></h1>")]
    [InlineData(2, "<h1 data-content=\"welcome\"><em>news</em>Welcome</h1>")]
    [InlineData(3, "<h1 data-content=\"welcome\"><em>news</em></h1>")]
    public async Task Content_registered_on_the_page_is_placed_by_its_place(int place, string expected)
    {
        // Init changes nothing on a second call, so every case reuses the same welcome row and
        // only rewrites its Place and Html.
        Raw.Init("welcome", "/");
        var content = Raw.Get("welcome", "/")!;
        content.Place = place;
        content.Html = "<em>news</em>";
        Raw.AddOrUpdate(content);

        Assert.Contains(expected, await site.CreateClient().GetStringAsync("/"));
    }

    [Fact]
    public async Task Editor_gets_editable_content_and_rebuild_registers_the_page_slugs()
    {
        // Removes any welcome row left by earlier tests, so ?rebuild has to register it again.
        if (Raw.Get("welcome", "/") is { } old)
            Raw.Remove(old.Id);
        var client = site.CreateClient();

        // Without the editor role, ?rebuild neither marks content editable nor registers the slug.
        Assert.DoesNotContain("editable", await client.GetStringAsync("/?rebuild"));
        Assert.Null(Raw.Get("welcome", "/"));

        // Site's RoleFilter turns X-Role into the user's role. As editor, the h1 gets the editable
        // class and a script holding its text, and its slug is registered at Place 0.
        var request = new HttpRequestMessage(HttpMethod.Get, "/?rebuild");
        request.Headers.Add("X-Role", "editor");
        var html = await (await client.SendAsync(request)).Content.ReadAsStringAsync();

        Assert.Contains("<h1 class=\"editable\" data-content=\"welcome\">Welcome<script>_rawcontent['welcome'] = 'Welcome';</script></h1>", html);
        Assert.Equal(0, Raw.Get("welcome", "/")!.Place);
    }

    [Fact]
    public void Contents_are_managed_by_id_slug_page_and_search()
    {
        // footer sits on /about at Place 1. loose has no Url, so it gets no page row.
        var added = Raw.AddOrUpdate(new RawContent { Slug = "footer", Description = "Site footer", Url = "/about", Place = 1, Html = "<p>contact</p>" })!;
        Raw.AddOrUpdate(new RawContent { Slug = "loose" });

        Assert.Equal("<p>contact</p>", Raw.Get(added.Id, "/about")!.Html);
        Assert.Equal(added.Id, Raw.Get("footer", "/about")!.Id);
        // Asking for a page the content is not on still finds the content, with a null Url.
        Assert.Null(Raw.Get("footer", "/contact")!.Url);
        Assert.Null(Raw.Get("nothing", "/about"));
        Assert.Single(Raw.GetContents(), c => c.Slug == "loose" && c.Url == null);
        Assert.Equal(["footer"], Raw.GetContents("/about").Select(c => c.Slug));
        Assert.Equal(["footer"], Raw.Search("contact").Select(c => c.Slug));
        Assert.Equal(["footer"], Raw.Search("site foot", "/about").Select(c => c.Slug));
        Assert.Empty(Raw.Search("contact", "/contact"));
        Assert.Equal(new Dictionary<string, int> { ["/about"] = 1, ["/contact"] = 0 }, Raw.GetUrlStatus(added.Id, ["/about", "/contact"]));

        // footer is held by another Id, since a new RawContent gets a fresh Id. AddOrUpdate
        // therefore returns null and the old description stays.
        Assert.Null(Raw.AddOrUpdate(new RawContent { Slug = "footer", Description = "taken" }));
        Assert.Equal("Site footer", Raw.Get("footer", "")!.Description);

        Raw.Remove(added.Id);
        Assert.Null(Raw.Get(added.Id, "/about"));
        Assert.Empty(Raw.GetContents("/about"));
    }

    [Fact]
    public void Factory_creates_named_injectors_and_lists_page_urls()
    {
        using var scope = site.Services.CreateScope();
        var factory = scope.ServiceProvider.GetRequiredService<IManagedPageInjectorFactory>();

        var created = factory.Create("rawcontent");

        Assert.IsType<RawContentManager>(created);
        // Create returns New() of the matching injector, not the registered instance.
        Assert.DoesNotContain(created, factory.Injectors);
        Assert.Throws<InvalidOperationException>(() => factory.Create("unknown"));
        Raw.Init("listed", "/listed");
        // Urls reads page URLs through the IRawContent injectors, so a fresh Init shows up at
        // once.
        Assert.Contains("/listed", factory.Urls);
    }
}

/*
 * Runs the example Program on a temporary web root and is shared by every class in the "site"
 * collection. The constructor empties Images, PageContents and RawContents once for the whole run.
 * Parallel runs are off because all tests share that database and folder.
 */
using System.Security.Claims;
using Dapper;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedPages.Tests;

/// <summary>
/// The example site on a fresh web root, with its tables emptied. A request with an X-Role
/// header is made by a user in that role.
/// </summary>
public class Site : WebApplicationFactory<Program>
{
    public string WebRoot { get; } = Directory.CreateTempSubdirectory("managedpages").FullName;
    public string GalleryPath => Path.Combine(WebRoot, "gallery");
    public IGallery Gallery => Services.GetRequiredService<IGallery>();

    public Site()
    {
        // Reading Services builds the host, so ConfigureWebHost has already run by this point.
        using var conn = new MySqlConnection(Services.GetRequiredService<IOptions<MySqlSettings>>().Value.ToConnectionsString());
        conn.Execute("DELETE FROM Images; DELETE FROM PageContents; DELETE FROM RawContents;");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseWebRoot(WebRoot);
        // Middleware that a startup filter adds runs before Program's own pipeline, so the user is
        // set before UseManagedPages sees the request.
        builder.ConfigureServices(s => s.AddTransient<IStartupFilter, RoleFilter>());
    }

    class RoleFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                // The header becomes one role claim. A non-empty authentication type makes the
                // identity count as authenticated.
                if (context.Request.Headers.TryGetValue("X-Role", out var role))
                    context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, role.ToString())], "test"));
                return nextMiddleware(context);
            });
            next(app);
        };
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site>;

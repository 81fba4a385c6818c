using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Middlewares;
using IxlaVo.AspNetCore.Routing;
using IxlaVo.AspNetCore.Services;
using IxlaVo.AspNetCore.Services.Gallery;
using IxlaVo.AspNetCore.Services.Images;
using IxlaVo.AspNetCore.Services.RawContent;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace IxlaVo.AspNetCore.Builder;

/// <summary>
/// Helper to initialize ManagedPages Assemlby. As Transient lifetimescopr
/// </summary>
public static class ManagePagesBuilder
{
    /// <summary>
    /// Adds services for ManagedPages. Should be run on Program/Main initialization method.
    /// </summary>
    /// <param name="services"></param>
    public static void AddManagedPages(this IServiceCollection services)
    {
        // Builds a provider from the registrations made so far only to read IConfiguration, so
        // configuration must already be registered when this runs.
        var config = services.BuildServiceProvider().GetService<IConfiguration>();
        // [Gallery] section config
        services.Configure<Gallery>(config.GetSection("Gallery"));
        services.Configure<MySqlSettings>(config.GetSection("MySql"));
        services.Configure<Settings>(config.GetSection("Settings"));
        // Backs the {lang:lang} route templates, such as those on GalleryController.
        services.Configure<RouteOptions>(o => o.ConstraintMap["lang"] = typeof(LanguageRouteConstraint));

        // RawContentManager is scoped as IManagedPageInjector but transient as IRawContent, so the
        // two resolve to different instances.
        services.AddScoped<IManagedPageInjector, RawContentManager>();
        services.AddScoped<IManagedPageInjectorFactory, ManagedPageInjectorFactory>();

        // injectors
        services.AddTransient<IGallery, GalleryManager>();
        services.AddTransient<IRawContent, RawContentManager>();
    }

    /// <summary>
    /// Implements middleware and enables initial gallery DB scanning.
    /// </summary>
    /// <param name="app">Application builder</param>
    public static void UseManagedPages(this IApplicationBuilder app)
    {
        app.UseMiddleware<GalleryMiddleware>();

        // Resolved from the root provider; GetService returns null for an unregistered service, so
        // each setup step below is skipped rather than failing.
        var gallery = app.ApplicationServices.GetService<IGallery>();

        gallery?.InitDb();


        var image = app.ApplicationServices.GetService<IImages>();
        image?.Setup();

        var rc = app.ApplicationServices.GetService<IRawContent>();
        rc?.InitDb();
 
    }
}

/*
 * Serves gallery image files straight from the web root for requests whose path contains the
 * configured gallery path, and passes every other request down the pipeline. InvokeAsync sends
 * ".../slug/<slug>" URLs to SlugRequest, which finds the slug in the gallery and swaps the last
 * segment for the stored file name before handing off to ImageRequest. ImageRequest picks a width
 * subfolder through BasePath from the "w" query value or the "_w" cookie, and falls back to the
 * unscaled file when that subfolder lacks it. It then answers with caching headers and the file, a
 * 304 on a matching ETag, or a 404.
 */
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Services.Gallery;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System.Text;
using System.Security.Cryptography;
using IxlaVo.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace IxlaVo.AspNetCore.Middlewares;

/// <summary>
/// Implements handling of images by request
/// </summary>
public class GalleryMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IWebHostEnvironment _env;
    private readonly Gallery _settings;
    /// <summary>
    /// The middleware instance lives for the whole application, so each slug lookup opens its own
    /// scope to resolve the transient IGallery.
    /// </summary>
    private IServiceScopeFactory _serviceScopeFactory;

    public GalleryMiddleware(RequestDelegate next, IWebHostEnvironment env, IOptions<Gallery> options, IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        this._next = next;
        _env = env;
        _settings = options.Value;
    }

    /// <summary>
    /// Invoke filter on a particular URL path
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns></returns>
    public async Task InvokeAsync(HttpContext context)
    {
        // This is a case-insensitive substring test anywhere in the path, so "/en/GALLERY/a.png"
        // matches a Path of "gallery" as well as "/gallery/a.png" does.
        if (context.Request.Path.Value!.ToLower().Contains(_settings.Path!.ToLower()))
        {
            // "/gallery/slug/sunset" splits into "", "gallery", "slug", "sunset", so the
            // second-to-last element decides whether the request is by slug.
            string[] parts = context.Request.Path.Value.Split('/');

            // Request is slug
            if (parts.Length > 1 && (parts.ElementAt(parts.Length - 2) == "slug"))
                await SlugRequest(context, parts);
            else
                await ImageRequest(context, parts);
        }
        else
        {
            await _next.Invoke(context);
        }

    }

    /// <summary>
    /// Translates /[path]/slug/[slug] requests to normal file requests
    /// </summary>
    /// <param name="context">HttpContext</param>
    /// <param name="parts">URL parts split by '/' character</param>
    /// <returns></returns>
    private async Task SlugRequest(HttpContext context, string[] parts)
    {
        using var scope = _serviceScopeFactory.CreateScope();

        var service = scope.ServiceProvider.GetService<IGallery>();
        // The slug must equal the last segment exactly, case included; the first match is used,
        // and with no match the request continues down the pipeline.
        Image? image = service!.GetAllImages().FirstOrDefault(x => x.Slug == parts.Last());
        
        // File was found in gallery
        if (image != null)
        {
            // Drops the "slug" segment: parts "", "gallery", "slug", "sunset" become "",
            // "gallery", "sunset.jpg", which ImageRequest handles like a direct file request.
            string[] newparts = new string[parts.Length - 1];
            for (int i = 0; i < parts.Length - 2; i++)
            {
                newparts[i] = parts[i];
            }
            newparts[parts.Length - 2] = image.FileName!;
            await ImageRequest(context, newparts);
        }
        else
            await _next.Invoke(context);
    }

    /// <summary>
    /// Implementation of an image request by parts
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="parts">URL split by '/'</param>
    /// <returns></returns>
    private async Task ImageRequest(HttpContext context, string[] parts)
    {
        bool isValidRequest = false;
        string? ext = "";

        // Extensions is a space-separated list such as "jpg png svg", and the last matching entry
        // sets ext; the Count > 2 test makes a bare "/a.png" go down the pipeline.
        foreach (string e in _settings.Extensions.Split(' '))
        {
            if (parts.Count() > 2 && parts.Last().ToLower().EndsWith("." + e))
            {
                isValidRequest = true;
                ext = e;
            }
        }
        if (isValidRequest)
        {
            string basePath = _settings.Path;
            int basemin = 0;


            // A numeric "w" query value wins; the "_w" cookie is read only when no "w" key exists
            // at all, so a non-numeric "w" keeps the unscaled path and basemin stays 0.
            if (context.Request.Query.TryGetValue("w", out var width))
            {
                if( int.TryParse(width.ElementAt(0), out int wval ))
                {
                    basePath = BasePath(wval);
                    basemin = wval;
                }
            }
            else
            {
                if (context.Request.Cookies is not null && context.Request.Cookies.TryGetValue("_w", out string? widthstr))
                {
                    if (int.TryParse(widthstr, out int wval))
                    {
                        basePath = BasePath(wval);
                        basemin = wval;
                    }
                }
            }

            // Only the presence of the nocache key matters; its value is ignored.
            bool nocache = context.Request.Query.TryGetValue("nocache", out StringValues nocacheval);
            
            // If the width folder lacks the file, the unscaled copy under Path is tried, so a
            // missing variant still serves the original.
            var fi = _env.WebRootFileProvider.GetFileInfo(basePath + "/" + parts.Last());
            if (!fi.Exists) // Try original
                fi = _env.WebRootFileProvider.GetFileInfo(_settings.Path + "/" + parts.Last());

            if (fi.Exists)
            {

                // Path, width, size and modification ticks all go into the tag, so a different
                // width or a changed file yields a different ETag.
                string id = context.Request.Path + "/" + basemin + "/" + fi.Length + "/" + fi.LastModified.Ticks;
                // Generate the ETag
                byte[] buffer = Encoding.UTF8.GetBytes(id);
                string etag = GenerateETag(buffer); // MD5
                // The type comes from the matched extension, e.g. "png" gives "image/png"; svg
                // needs the special "image/svg+xml".
                if (ext == "svg")
                    context.Response.ContentType = "image/svg+xml";
                else
                    context.Response.ContentType = "image/" + ext;

                context.Response.Headers.Add("accept-ranges", "bytes");
                context.Response.Headers.Add("content-length", fi.Length.ToString());

                if (!nocache)
                {
                    // 31536000 seconds is 365 days.
                    context.Response.Headers.Add("cache-control", "public,max-age=31536000");
                    context.Response.Headers.Add("expires", HeaderDateString(DateTime.Now.AddSeconds(31536000)));
                }
                else
                {
                    context.Response.Headers.Add("cache-control", "must-revalidate");
                }
                // The header is compared as one whole string with the bare hex tag; on a match the
                // 304 goes out with no body, before last-modified and ETag are added.
                if (context.Request.Headers.Keys.Contains("If-None-Match"))
                {
                    // Compare the cached Etag to the current image Etag
                    if (context.Request.Headers["If-None-Match"].ToString() == etag)
                    {
                        // No need to re-download the image
                        // Return 304 to the browser
                        context.Response.StatusCode = StatusCodes.Status304NotModified;
                        return;
                    }
                }

                // Tags are sent only when caching is allowed, so nocache responses carry no ETag
                // for a later If-None-Match.
                if (!nocache)
                {
                    context.Response.Headers.Add("last-modified", HeaderDateString(fi.LastModified.UtcDateTime));
                    context.Response.Headers.Add("ETag", new[] { etag });
                }

                context.Response.StatusCode = StatusCodes.Status200OK;

                await context.Response.SendFileAsync(fi);
            }
            else
            {
                // A request matching path and extension but with no file on disk ends here instead
                // of reaching later middleware.
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }

        }
        else
            await _next.Invoke(context);
    }

    /// <summary>
    /// Picks the smallest numeric subfolder of Path at least w wide. With folders "320", "640",
    /// "1024", "orig" and w=500, the names map to 320, 640, 1024 and MaxValue, 640 is first after
    /// filtering, and the result is "&lt;Path&gt;/640".
    /// </summary>
    private string BasePath(int w)
    {
        string ret = _settings.Path;
        var listbase = _env.WebRootFileProvider.GetDirectoryContents(_settings.Path!)
            .Where(x => x.IsDirectory)
            .Select(s => int.TryParse(s.Name, out int wval) ? wval : int.MaxValue)
            .Where(n => n >= w)
            .OrderBy(o => o);
        // MaxValue stands for non-numeric folder names, so when only those remain (e.g. w=2000
        // above) or none exist, the plain Path is returned.
        if(listbase.Count() > 0 && listbase.ElementAt(0) != int.MaxValue)
            ret += $"/{listbase.ElementAt(0)}";
        return ret;
    }

    /// <summary>
    /// Builds an HTTP header date in UTC: three-letter English day name, day, month abbreviation
    /// picked by Month-1, year, time and "GMT".
    /// </summary>
    string HeaderDateString(DateTime date)
    {
        DateTime cur = date.ToUniversalTime();

        string months = "Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec";

        return $"{cur.DayOfWeek.ToString().Substring(0, 3)}, {StringExtensions.CalendarPresentation(cur.Day)} " +
            $"{months.Split(' ').ElementAt(cur.Month - 1)} " +
            $"{cur.Year} {StringExtensions.CalendarPresentation(cur.Hour)}:{StringExtensions.CalendarPresentation(cur.Minute)}:{StringExtensions.CalendarPresentation(cur.Second)} GMT";
    }

    string GenerateETag(byte[] data)
    {
        string eTag = string.Empty;

        using (var md5 = MD5.Create())
        {
            // The 16-byte MD5 digest becomes 32 uppercase hex characters once BitConverter's
            // dashes are removed.
            eTag = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        return eTag;
    }


    /// <summary>
    /// Cache key
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    private static string GetKey(HttpRequest request)
    {
        return (request.GetDisplayUrl());
    }
}

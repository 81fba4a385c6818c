/*
 * Gallery contract that the image controller, middleware, filter and tag helpers share: listing
 * and slug lookup, CRUD on images and their width variants, import of files, and the slug-to-file
 * maps that views receive in ViewData.
 */
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.Images;
using Microsoft.AspNetCore.Http;

namespace IxlaVo.AspNetCore.Services.Gallery;


public interface IGallery: IManagedPageInjector
{
    void InitDb();
    IEnumerable<Image> GetAllImages();
    Image? GetImage(Guid id);
    string? GetImageUrl(string slug);
    Image? AddImage(string description, string extension, int width, string slug);
    Image? UpdateImage(Guid id, string description, string slug);
    bool RemoveImage(Guid id);
    Image Create(string slug, string description, int width, int height);
    IEnumerable<int> AllowedWidths();
    IEnumerable<int> ExistingWidths(Guid id);
    Image? AddOrUpdateVariant(Guid id, int width);
    void RemoveVariant(Guid id, int width);
    int GetImagesCountInWidth(int width);
    IEnumerable<string> GetFilesInWidth(int width);
    IEnumerable<ImportFileInfo> ImportImages(bool fileasslug, bool force);
    Dictionary<string, string> GetImageItems();
    Dictionary<string, string> GetImageItems(string url);
}

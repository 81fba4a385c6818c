/*
 * One ImportImages report entry: a skipped or failed file and its reason.
 */
namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class ImportFileInfo
    {
        public string? FileName { get; set; }
        public string? Status { get; set; }
    }
}

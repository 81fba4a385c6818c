namespace IxlaVo.AspNetCore.Services.RawContent
{
    /// <summary>
    /// Html of a raw content on one page. Place: 1 after the element's content, 2 before it,
    /// 3 instead of it, 0 not shown.
    /// </summary>
    public class PageContent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RawContentId { get; set; }
        public string? Url { get; set; }
        public int Place { get; set; }
        public string? Html { get; set; }
    }
}

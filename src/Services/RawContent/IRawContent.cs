using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.RawContent;

public interface IRawContent: IManagedPageInjector
{
    void InitDb();
    string RebuildKey { get; }
    void Init(string slug, string url);
    Dictionary<string, int> GetUrlStatus(Guid id, IEnumerable<string> urls);
    IEnumerable<IxlaVo.AspNetCore.Services.RawContent.RawContent> GetContents();
    IEnumerable<IxlaVo.AspNetCore.Services.RawContent.RawContent> GetContents(string url);
    IEnumerable<IxlaVo.AspNetCore.Services.RawContent.RawContent> Search(string text, string url = "" );
    IxlaVo.AspNetCore.Services.RawContent.RawContent? Get(Guid id, string url);
    IxlaVo.AspNetCore.Services.RawContent.RawContent? Get(string slug, string url);
    IxlaVo.AspNetCore.Services.RawContent.RawContent? AddOrUpdate(IxlaVo.AspNetCore.Services.RawContent.RawContent content);
    void Remove(Guid id);
    Dictionary<string, RawHtmlElement>? GetPageContent(string url);
}

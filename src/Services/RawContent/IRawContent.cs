/*
 * Raw HTML content contract: per-URL content lookup keyed by slug for the tag helper, editing and
 * search, and a RebuildKey query name that triggers Init for one slug.
 */
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Models;

namespace IxlaVo.AspNetCore.Services.RawContent;

public interface IRawContent: IManagedPageInjector
{
    void InitDb();
    string RebuildKey { get; }
    void Init(string slug, string url);
    Dictionary<string, int> GetUrlStatus(Guid id, IEnumerable<string> urls);
    IEnumerable<RawContent> GetContents();
    IEnumerable<RawContent> GetContents(string url);
    IEnumerable<RawContent> Search(string text, string url = "" );
    RawContent? Get(Guid id, string url);
    RawContent? Get(string slug, string url);
    RawContent? AddOrUpdate(RawContent content);
    void Remove(Guid id);
    Dictionary<string, RawHtmlElement>? GetPageContent(string url);
}

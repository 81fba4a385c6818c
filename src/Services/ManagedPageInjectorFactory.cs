using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.RawContent;

namespace IxlaVo.AspNetCore.Services;

/// <summary>
/// Injector factory over the registered IManagedPageInjector services
/// </summary>
public class ManagedPageInjectorFactory : IManagedPageInjectorFactory
{
    public ManagedPageInjectorFactory(IEnumerable<IManagedPageInjector> injectors)
    {
        Injectors = injectors;
    }

    public IEnumerable<IManagedPageInjector> Injectors { get; set; }

    /// <summary>
    /// Page urls that the raw content among the injectors holds
    /// </summary>
    public IEnumerable<string> Urls => Injectors.OfType<IRawContent>()
        .SelectMany(r => r.GetContents())
        .Select(c => c.Url)
        .OfType<string>()
        .Distinct();

    public IManagedPageInjector Create(string name)
    {
        var injector = Injectors.FirstOrDefault(i => i.Name == name)
            ?? throw new InvalidOperationException($"No injector named {name}");
        return injector.New();
    }
}

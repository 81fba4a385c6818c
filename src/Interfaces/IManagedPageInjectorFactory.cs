namespace IxlaVo.AspNetCore.Interfaces;

/// <summary>
/// Current Injector factory for ManagedPages
/// </summary>
public interface IManagedPageInjectorFactory
{
    /// <summary>
    /// Access to all available injectors
    /// </summary>
    public IEnumerable<IManagedPageInjector> Injectors { get; set; }

    /// <summary>
    /// Read-only here, unlike Injectors.
    /// </summary>
    public IEnumerable<string> Urls { get; }

    /// <summary>
    /// Injector factory method. Set, plug and instantiate injectors for this project options.
    /// </summary>
    /// <param name="name">Property class name</param>
    /// <returns>Property that being a class can be injected on a view</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public IManagedPageInjector Create(string name);
}

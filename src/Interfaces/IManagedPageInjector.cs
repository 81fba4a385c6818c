namespace IxlaVo.AspNetCore.Interfaces;

/// <summary>
/// Interface for custom injectors. Can be an action filter as well filling in new properties for a requested view.
/// </summary>
public interface IManagedPageInjector
{
    /// <summary>
    /// Gets the UId name of this injector. Use as final name for the Injector class item on viewdata.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Pattern creator. Generates a new instance based on :this injected class for allowing new class instantiation per ohter requests. 
    /// <br/>: IManagedPageInjector injectpage = new CustomInjector(); // Instance with parameter initialized
    /// <br/>: var newinjector = injectpage.New(); // Parameter less instance to be injected
    /// </summary>
    /// <returns>Always creates a new one</returns>
    IManagedPageInjector New();
}

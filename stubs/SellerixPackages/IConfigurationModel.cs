// Stand-in for the maker's Sellerix.Configuration package: only the member this library uses.
namespace Sellerix.Configuration.Interfaces;

/// <summary>
/// A settings class that names the configuration section it binds to.
/// </summary>
public interface IConfigurationModel
{
    string SectionName { get; }
}

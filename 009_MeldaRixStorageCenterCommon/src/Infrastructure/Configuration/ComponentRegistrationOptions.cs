/*
 * Holds the registered components. StartupValidator walks Options and runs the OptionValidators
 * entry keyed by each storage item's type.
 */
namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

public class ComponentRegistrationOptions
{
    public List<ProductComponent> Components { get; } = new();
    public List<ProductComponent> Options { get; } = new();
    public Dictionary<Type, Action> OptionValidators { get; } = new();
    public List<ProductComponent> Tasks { get; } = new();
}

// Stand-in for the two DryIoc names the app uses (DeviceViewModels injects DryIoc.IContainer and calls
// the Resolve extension with constructor arguments). The container behind it is Prism.Ioc.PrismContainer.
namespace DryIoc;

public interface IContainer
{
    /// <summary>
    /// Builds serviceType with args matched to constructor parameters by their runtime type.
    /// serviceKey is accepted for the call's shape; this container has no keyed registrations.
    /// </summary>
    object Resolve(Type serviceType, object? serviceKey, object?[]? args);
}

public static class Resolver
{
    public static TService Resolve<TService>(this IContainer container, object serviceKey, object[] args = null) =>
        (TService)container.Resolve(typeof(TService), serviceKey, args);
}

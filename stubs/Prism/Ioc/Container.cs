// Stand-in for Prism.Ioc (Prism's container abstraction, backed in Prism.Maui by DryIoc): a small
// container of its own, written from the app's calls. It holds what the app relies on: transient,
// singleton and scoped lifetimes, open generics, IEnumerable<T>, Lazy<T>, factories taking the
// provider, one shared instance under several service types, building unregistered concrete types
// (non-public constructors too), and Resolve with arguments matched by their runtime type. It also
// serves as the IServiceProvider of a MauiApp (see PrismAppHost) and imports IServiceCollection
// registrations, so services the host adds there resolve here too.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>
/// Resolves services through a PrismContainer root, which stores registrations per service type,
/// and ContainerScope children, which each cache their own scoped instances, while singletons are
/// cached and disposed by the root. A request goes through Find (the last registration of the exact
/// type, else of its open generic definition), then Activate. Activate follows a RegisterMany alias
/// to its target and returns a stored instance, or else builds the object: through GetOrCreate in
/// the owning scope for singletons and scoped services, or fresh for transients. Without a
/// registration, IEnumerable&lt;T&gt;, Lazy&lt;T&gt;, the container's own interfaces and concrete
/// classes are still served. Construction picks the first constructor whose every parameter can
/// come from a caller argument, the container or a default value, trying public before non-public
/// and longer parameter lists first.
/// </summary>
public interface IContainerProvider
{
    /// <summary>
    /// Builds or returns a service. Each argument is matched to a constructor parameter by the
    /// runtime type of its instance (the Type element is used only for a null instance); arguments
    /// that fit no parameter are ignored; the other parameters come from the container or their
    /// default values.
    /// </summary>
    object Resolve(Type type, params (Type Type, object Instance)[] parameters);

    T Resolve<T>(params (Type Type, object Instance)[] parameters);

    bool IsRegistered<T>();

    bool IsRegistered(Type type);
}

public interface IContainerRegistry
{
    /// <summary>A concrete or open generic type as itself, transient.</summary>
    IContainerRegistry Register(Type type);
    IContainerRegistry Register(Type from, Type to);
    IContainerRegistry Register<T>();
    IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
    IContainerRegistry RegisterSingleton(Type from, Type to);
    IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
    IContainerRegistry RegisterScoped(Type from, Type to);
    IContainerRegistry RegisterScoped<TFrom, TTo>() where TTo : TFrom;
    IContainerRegistry RegisterScoped<T>(Func<IContainerProvider, T> factoryMethod);
    /// <summary>Transient T, resolvable under each of serviceTypes.</summary>
    IContainerRegistry RegisterMany<T>(params Type[] serviceTypes);
    /// <summary>One shared instance of type, resolvable as type and under each of serviceTypes.</summary>
    IContainerRegistry RegisterManySingleton(Type type, params Type[] serviceTypes);
    IContainerRegistry RegisterInstance(Type type, object instance);
    IContainerRegistry RegisterInstance<T>(T instance);
    /// <summary>True when this exact type has a registration; usable while registering.</summary>
    bool IsRegistered(Type type);
}

internal enum Lifetime { Transient, Singleton, Scoped }

internal sealed class Registration
{
    public required Type ServiceType { get; init; }
    public Lifetime Lifetime { get; init; }
    public Type? ImplementationType { get; init; }
    public Func<ContainerScope, object?>? Factory { get; init; }
    public object? Instance { get; init; }
    public bool HasInstance { get; init; }
    /// <summary>Set when this registration hands out the instance of another one (RegisterMany*).</summary>
    public Registration? Target { get; init; }
}

/// <summary>
/// A resolution scope: the root container or one page's scope. Scoped services live once per
/// scope; singletons always live in (and are built from) the root.
/// </summary>
public class ContainerScope : IContainerProvider, DryIoc.IContainer, IServiceProvider, IServiceScope,
    IServiceScopeFactory, IServiceProviderIsService, IDisposable
{
    private readonly ConcurrentDictionary<(Registration, Type), object?> _instances = new();
    private readonly List<IDisposable> _disposables = new();
    private readonly object _sync = new();
    private bool _disposed;

    internal ContainerScope(PrismContainer? root)
    {
        Root = root ?? (PrismContainer)this;
    }

    internal PrismContainer Root { get; }

    public object Resolve(Type type, params (Type Type, object Instance)[] parameters)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        parameters ??= Array.Empty<(Type, object)>();
        if (parameters.Length > 0)
        {
            var registration = Root.Find(type);
            var requested = type;
            while (registration?.Target is not null)
                (requested, registration) = (registration.Target.ServiceType, registration.Target);
            // Arguments are for a fresh instance: a type registration (or none) is built with them.
            if (registration is { HasInstance: false, Factory: null })
                return Construct(CloseType(registration.ImplementationType!, requested), parameters);
            if (registration is null)
                return Construct(type, parameters);
        }
        return ResolveCore(type, 0) ?? throw new InvalidOperationException($"Unable to resolve {type}: it is not registered and cannot be built.");
    }

    public T Resolve<T>(params (Type Type, object Instance)[] parameters) => (T)Resolve(typeof(T), parameters);

    public bool IsRegistered<T>() => IsRegistered(typeof(T));

    public bool IsRegistered(Type type) => Root.HasRegistration(type);

    object DryIoc.IContainer.Resolve(Type serviceType, object? serviceKey, object?[]? args) =>
        Resolve(serviceType, (args ?? Array.Empty<object>()).Select(a => (a?.GetType() ?? typeof(object), a!)).ToArray());

    /// <summary>A new child scope of the root (page scopes are not nested).</summary>
    public ContainerScope CreateScope() => new(Root);

    IServiceScope IServiceScopeFactory.CreateScope() => CreateScope();

    IServiceProvider IServiceScope.ServiceProvider => this;

    /// <summary>
    /// Microsoft.Extensions.DependencyInjection's GetService gives null for an unregistered type,
    /// but this one builds an unregistered concrete class whenever CanResolve can plan it; types in
    /// the System and Microsoft namespaces are left out.
    /// </summary>
    public object? GetService(Type serviceType) => CanResolve(serviceType, 0) ? ResolveCore(serviceType, 0) : null;

    /// <summary>
    /// For the same reason, IsService also answers true for Lazy&lt;T&gt; and for such buildable
    /// unregistered classes, which the Microsoft provider does not report as services.
    /// </summary>
    bool IServiceProviderIsService.IsService(Type serviceType) => CanResolve(serviceType, 0);

    private object? ResolveCore(Type type, int depth)
    {
        if (depth > 64)
            throw new InvalidOperationException($"Resolution of {type} goes too deep (a dependency cycle?).");

        var registration = Root.Find(type);
        if (registration is not null)
            return Activate(registration, type, depth);

        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            var argument = type.GenericTypeArguments[0];
            if (definition == typeof(IEnumerable<>))
                return ResolveAll(argument, depth);
            if (definition == typeof(Lazy<>))
                return typeof(ContainerScope).GetMethod(nameof(MakeLazy), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(argument).Invoke(this, null);
        }

        if (IsSelfService(type))
            return type == typeof(IContainerRegistry) ? Root : this;

        if (IsBuildable(type))
            return Construct(type, Array.Empty<(Type, object)>(), depth);

        return null;
    }

    private Lazy<T> MakeLazy<T>() => new(() => (T)Resolve(typeof(T)));

    private Array ResolveAll(Type itemType, int depth)
    {
        var registrations = Root.FindAll(itemType);
        var array = Array.CreateInstance(itemType, registrations.Count);
        for (var i = 0; i < registrations.Count; i++)
            array.SetValue(Activate(registrations[i], itemType, depth), i);
        return array;
    }

    private object? Activate(Registration registration, Type requested, int depth)
    {
        if (registration.Target is not null)
            return Activate(registration.Target, registration.Target.ServiceType, depth);
        if (registration.HasInstance)
            return registration.Instance;

        var owner = registration.Lifetime switch
        {
            Lifetime.Singleton => Root,
            Lifetime.Scoped => this,
            _ => null,
        };
        if (owner is null)
            return Create(registration, requested, depth);
        return owner.GetOrCreate(registration, requested, depth);
    }

    private object? GetOrCreate(Registration registration, Type requested, int depth)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var key = (registration, requested);
        if (_instances.TryGetValue(key, out var existing))
            return existing;
        lock (_sync)
        {
            if (_instances.TryGetValue(key, out existing))
                return existing;
            var created = Create(registration, requested, depth);
            _instances[key] = created;
            if (created is IDisposable disposable && !ReferenceEquals(created, this))
                _disposables.Add(disposable);
            return created;
        }
    }

    private object? Create(Registration registration, Type requested, int depth)
    {
        if (registration.Factory is not null)
            return registration.Factory(this);
        return Construct(CloseType(registration.ImplementationType!, requested), Array.Empty<(Type, object)>(), depth);
    }

    private static Type CloseType(Type implementation, Type requested) =>
        implementation.IsGenericTypeDefinition ? implementation.MakeGenericType(requested.GenericTypeArguments) : implementation;

    private static bool IsSelfService(Type type) =>
        type == typeof(IContainerProvider) || type == typeof(IContainerRegistry) || type == typeof(DryIoc.IContainer)
        || type == typeof(IServiceProvider) || type == typeof(IServiceScopeFactory) || type == typeof(IServiceProviderIsService);

    /// <summary>A concrete class the container may build without a registration.</summary>
    private static bool IsBuildable(Type type) =>
        type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && !type.IsArray && type != typeof(string)
        && type != typeof(object) && !typeof(Delegate).IsAssignableFrom(type) && !type.IsPrimitive;

    internal bool CanResolve(Type type, int depth)
    {
        if (depth > 12)
            return false;
        if (Root.Find(type) is not null || IsSelfService(type))
            return true;
        if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(IEnumerable<>) || type.GetGenericTypeDefinition() == typeof(Lazy<>)))
            return true;
        // Framework types (a Page, a MAUI control, an HttpClient...) are never made up as dependencies.
        return IsBuildable(type) && !IsFrameworkType(type) && Plan(type, Array.Empty<(Type, object)>(), depth + 1) is not null;
    }

    private static bool IsFrameworkType(Type type) =>
        type.Namespace is { } ns && (ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft."));

    private object Construct(Type type, (Type Type, object Instance)[] arguments, int depth = 0)
    {
        var plan = Plan(type, arguments, depth)
            ?? throw new InvalidOperationException($"Unable to build {type}: no constructor whose parameters can all be supplied.");
        var values = new object?[plan.Slots.Length];
        for (var i = 0; i < values.Length; i++)
        {
            var slot = plan.Slots[i];
            values[i] = slot.Kind switch
            {
                SlotKind.Argument => arguments[slot.Index].Instance,
                SlotKind.Default => slot.Default,
                _ => ResolveCore(plan.Constructor.GetParameters()[i].ParameterType, depth + 1),
            };
        }
        try
        {
            return plan.Constructor.Invoke(values);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    private enum SlotKind { Argument, Container, Default }

    private readonly record struct Slot(SlotKind Kind, int Index, object? Default);

    private sealed record ConstructionPlan(ConstructorInfo Constructor, Slot[] Slots);

    /// <summary>
    /// The greediest constructor whose parameters can all be supplied: public constructors first,
    /// then non-public ones (a class with only a protected constructor is still built).
    /// </summary>
    private ConstructionPlan? Plan(Type type, (Type Type, object Instance)[] arguments, int depth)
    {
        var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .OrderBy(c => c.IsPublic ? 0 : c.IsPrivate ? 2 : 1)
            .ThenByDescending(c => c.GetParameters().Length);
        foreach (var constructor in constructors)
        {
            var parameters = constructor.GetParameters();
            var slots = new Slot[parameters.Length];
            var used = new bool[arguments.Length];
            var fits = true;
            for (var i = 0; i < parameters.Length && fits; i++)
            {
                var parameterType = parameters[i].ParameterType;
                var argument = FindArgument(parameterType, arguments, used);
                if (argument >= 0)
                {
                    used[argument] = true;
                    slots[i] = new Slot(SlotKind.Argument, argument, null);
                }
                else if (CanResolve(parameterType, depth))
                {
                    slots[i] = new Slot(SlotKind.Container, 0, null);
                }
                else if (parameters[i].HasDefaultValue || parameters[i].IsOptional)
                {
                    var value = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
                    if (value is null && parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) is null)
                        value = Activator.CreateInstance(parameterType);
                    slots[i] = new Slot(SlotKind.Default, 0, value);
                }
                else
                {
                    fits = false;
                }
            }
            if (fits)
                return new ConstructionPlan(constructor, slots);
        }
        return null;
    }

    private static int FindArgument(Type parameterType, (Type Type, object Instance)[] arguments, bool[] used)
    {
        for (var i = 0; i < arguments.Length; i++)
        {
            if (used[i])
                continue;
            var (declared, instance) = arguments[i];
            if (instance is not null ? parameterType.IsInstanceOfType(instance)
                : (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null) && declared is not null && parameterType.IsAssignableFrom(declared))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Only the singleton and scoped instances this scope built through GetOrCreate are disposed,
    /// in reverse order of creation. Transient IDisposable objects are not tracked, whereas the
    /// Microsoft provider disposes the transients it created together with their scope.
    /// </summary>
    public virtual void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        IDisposable[] disposables;
        lock (_sync)
        {
            disposables = _disposables.ToArray();
            _disposables.Clear();
            _instances.Clear();
        }
        foreach (var disposable in disposables.Reverse())
            disposable.Dispose();
    }
}

/// <summary>
/// The root container: the registry while registering, and the root scope once built.
/// Registrations may still be added later (the last registration of a service type wins).
/// </summary>
public sealed class PrismContainer : ContainerScope, IContainerRegistry
{
    private readonly Dictionary<Type, List<Registration>> _registrations = new();
    private readonly object _registrationSync = new();

    public PrismContainer() : base(null)
    {
    }

    /// <summary>Takes over every (non-keyed) registration of an IServiceCollection.</summary>
    public PrismContainer(IServiceCollection services) : this()
    {
        // Keyed descriptors are dropped, and ContainerScope does not implement
        // IKeyedServiceProvider, so keyed services the host adds cannot be resolved here, as they
        // could be with the Microsoft provider.
        foreach (var descriptor in services.Where(d => !d.IsKeyedService))
        {
            var lifetime = descriptor.Lifetime switch
            {
                ServiceLifetime.Singleton => Lifetime.Singleton,
                ServiceLifetime.Scoped => Lifetime.Scoped,
                _ => Lifetime.Transient,
            };
            var factory = descriptor.ImplementationFactory;
            Add(new Registration
            {
                ServiceType = descriptor.ServiceType,
                Lifetime = lifetime,
                ImplementationType = descriptor.ImplementationType,
                Factory = factory is null ? null : scope => factory(scope),
                Instance = descriptor.ImplementationInstance,
                HasInstance = descriptor.ImplementationInstance is not null,
            });
        }
    }

    private void Add(Registration registration)
    {
        lock (_registrationSync)
        {
            if (!_registrations.TryGetValue(registration.ServiceType, out var list))
                _registrations[registration.ServiceType] = list = new List<Registration>();
            list.Add(registration);
        }
    }

    internal Registration? Find(Type type)
    {
        lock (_registrationSync)
        {
            if (_registrations.TryGetValue(type, out var list) && list.Count > 0)
                return list[^1];
            if (type.IsGenericType && !type.IsGenericTypeDefinition
                && _registrations.TryGetValue(type.GetGenericTypeDefinition(), out list) && list.Count > 0)
                return list[^1];
            return null;
        }
    }

    internal List<Registration> FindAll(Type type)
    {
        lock (_registrationSync)
        {
            var all = new List<Registration>();
            if (_registrations.TryGetValue(type, out var list))
                all.AddRange(list);
            if (type.IsGenericType && _registrations.TryGetValue(type.GetGenericTypeDefinition(), out list))
                all.AddRange(list);
            return all;
        }
    }

    internal bool HasRegistration(Type type)
    {
        lock (_registrationSync)
            return _registrations.ContainsKey(type);
    }

    private IContainerRegistry AddType(Type from, Type to, Lifetime lifetime)
    {
        Add(new Registration { ServiceType = from, ImplementationType = to, Lifetime = lifetime });
        return this;
    }

    public IContainerRegistry Register(Type type) => AddType(type, type, Lifetime.Transient);
    public IContainerRegistry Register(Type from, Type to) => AddType(from, to, Lifetime.Transient);
    public IContainerRegistry Register<T>() => Register(typeof(T));
    public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom => Register(typeof(TFrom), typeof(TTo));
    public IContainerRegistry RegisterSingleton(Type from, Type to) => AddType(from, to, Lifetime.Singleton);
    public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom => RegisterSingleton(typeof(TFrom), typeof(TTo));
    public IContainerRegistry RegisterScoped(Type from, Type to) => AddType(from, to, Lifetime.Scoped);
    public IContainerRegistry RegisterScoped<TFrom, TTo>() where TTo : TFrom => RegisterScoped(typeof(TFrom), typeof(TTo));

    public IContainerRegistry RegisterScoped<T>(Func<IContainerProvider, T> factoryMethod)
    {
        Add(new Registration { ServiceType = typeof(T), Lifetime = Lifetime.Scoped, Factory = scope => factoryMethod(scope) });
        return this;
    }

    public IContainerRegistry RegisterMany<T>(params Type[] serviceTypes)
    {
        var target = new Registration { ServiceType = typeof(T), ImplementationType = typeof(T), Lifetime = Lifetime.Transient };
        foreach (var serviceType in serviceTypes.DefaultIfEmpty(typeof(T)))
            Add(serviceType == typeof(T) ? target : new Registration { ServiceType = serviceType, Target = target });
        return this;
    }

    public IContainerRegistry RegisterManySingleton(Type type, params Type[] serviceTypes)
    {
        var target = new Registration { ServiceType = type, ImplementationType = type, Lifetime = Lifetime.Singleton };
        Add(target);
        foreach (var serviceType in serviceTypes.Where(t => t != type))
            Add(new Registration { ServiceType = serviceType, Target = target });
        return this;
    }

    public IContainerRegistry RegisterInstance(Type type, object instance)
    {
        Add(new Registration { ServiceType = type, Instance = instance, HasInstance = true, Lifetime = Lifetime.Singleton });
        return this;
    }

    public IContainerRegistry RegisterInstance<T>(T instance) => RegisterInstance(typeof(T), instance!);
}

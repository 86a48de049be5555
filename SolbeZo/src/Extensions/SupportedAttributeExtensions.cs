/*
 * Scans an assembly for types marked with a device-support attribute whose DeviceModel array lists
 * device models, and tests single types against such attributes. SupportsModel joins the two
 * checks the model-based finders rely on: the attribute must be present, and IsSupported must find
 * the model in the list of the first attribute instance.
 */
using System.Reflection;
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Extensions;

internal static class SupportedAttributeExtensions
{
    /// <summary>
    /// M only fixes the attribute's model type; no model is tested here, only the attribute's
    /// presence and whether the type is assignable to T.
    /// </summary>
    public static IEnumerable<Type> FindTypes<T, TAttribute, M>(
        Assembly assembly
    )
        where T : IGenericDeviceBase<M>
        where TAttribute : Attribute, ISupportedDevice<M>
        where M : Enum =>
        assembly
            .GetTypes()
            .Where(t =>
                t.IsDefined(typeof(TAttribute), inherit: true) && typeof(T).IsAssignableFrom(t)
            );

    public static bool SupportsModel<TAttribute, Model>(this Type t, Model model)
        where TAttribute : Attribute, ISupportedDevice<Model>
        where Model : Enum =>
        t.IsDefined(typeof(TAttribute), inherit: true) && t.IsSupported<TAttribute, Model>(model);

    public static IEnumerable<Type> FindTypes<TAttribute, Model>(
        Assembly assembly,
        Model model
    )
        where TAttribute : Attribute, ISupportedDevice<Model>
        where Model : Enum => assembly.GetTypes().Where(x => x.SupportsModel<TAttribute, Model>(model));

    /// <summary>
    /// First throws InvalidOperationException when no type supports the model; when several do, the
    /// one GetTypes lists first wins.
    /// </summary>
    public static Type FindType<TAttribute, Model>(Assembly assembly, Model model)
        where TAttribute : Attribute, ISupportedDevice<Model>
        where Model : Enum => assembly.GetTypes().First(t => t.SupportsModel<TAttribute, Model>(model));

    public static T? GetSupportedDeviceAttribute<T, E>(this Type type)
        where T : Attribute, ISupportedDevice<E>
        where E : Enum =>
       type.GetCustomAttributes(typeof(T)).Cast<T>().FirstOrDefault();

    /// <summary>
    /// No attribute gives false; with DeviceModel { A, B } and model B the result is true.
    /// </summary>
    public static bool IsSupported<T, E>(this Type type, E model)
        where T : Attribute, ISupportedDevice<E>
        where E : Enum => (type.GetSupportedDeviceAttribute<T, E>())?.DeviceModel.Any(a => a.Equals(model)) ?? false;

    public static bool Implements<I>(this Type type)
        where I: class
    {
        var baseType = typeof(I);
        if(!baseType.IsInterface)
            throw new ArgumentException("Only interfaces can be 'implemented'.");
        return baseType.IsAssignableFrom(type);
    }
}

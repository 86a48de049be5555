using SolbeZo.Abstractions;


namespace SolbeZo.Devices.AST;

#nullable enable

/// <summary>
/// Ids are compared with ordinal string equality, so matching is case-sensitive.
/// </summary>
internal static class IWithIdExtensions
{
    /// <summary>
    /// Checks if the list has an element with the given id
    /// IWithId is an interface thats implemented by both the NodeData and the NodeController
    /// This is separated because it is not context dependento
    /// </summary>
    public static bool HasElementWithId<TNode>(this IEnumerable<TNode> nodes, string nodeId) where TNode : IWithId
        => nodes.Any(x => x.Id == nodeId);

    /// <summary>
    /// Generates a new GUID for an object that implements IWithIdSetter if the Id is null or empty.
    /// </summary>
    /// <param name="node">
    /// The object that implements IWithIdSetter, where the Id might need to be set.
    /// </param>
    internal static void SetId(this IWithIdSetter node)
    {
        // Keeps an existing Id, so calling this again is harmless and never replaces a stored key.
        if (string.IsNullOrEmpty(node.Id))
        {
            node.Id = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Generates a new GUID for the Id if it is null or empty, and sets the GroupId
    /// to the given value if it is null or whitespace. If GroupId is already set, it is not modified.
    /// </summary>
    /// <typeparam name="T">
    /// A type that implements both IWithIdSetter and IWithGroupIdSetter.
    /// </typeparam>
    /// <param name="node">
    /// The object that implements both interfaces, where Id and GroupId properties may need to be set.
    /// </param>
    /// <param name="GroupId">
    /// The GUID to set as the "GroupId"
    /// </param>
    internal static void SetGroupId<T>(this T node, string GroupId) where T : IWithIdSetter, IWithGroupIdSetter
    {
        // The Id is set first, so a node always leaves this method with both Id and GroupId.
        node.SetId();
        // Whitespace counts as unset for GroupId, but SetId above only treats null or empty as
        // unset.
        if (string.IsNullOrWhiteSpace(node.GroupId))
        {
            node.GroupId = GroupId;
        }
    }

    /// <summary>
    /// Filters by Id, matching against any IWithId. This is O(n*m), and the others sequence is
    /// enumerated again for every element.
    /// </summary>
    public static IEnumerable<T> GetByIds<T>(this IEnumerable<T> list, IEnumerable<IWithId> others) where T : IWithId
        => list.Where(x => others.Any(y => y.Id == x.Id));
    /// <summary>
    /// Gets all objects that have Ids in the given ids enumerable
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list"></param>
    /// <param name="ids"></param>
    /// <returns></returns>
    public static IEnumerable<T> GetByIds<T>(this IEnumerable<T> list, IEnumerable<string> ids) where T : IWithId
        => list.Where(x => ids.Any(y => y == x.Id));
}

/*
 * Looks up nodes by their Id in an in-memory sequence, one at a time or lazily for an async stream
 * of ids, and defines an exception for firmware version mismatches. The lookups match Ids by
 * string equality.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Devices;

internal static class Extensions
{
    /// <summary>
    /// Each id is looked up only as the result is enumerated, and source is scanned again for every
    /// id; an id with no match throws InvalidOperationException from First at that point.
    /// </summary>
    public static IAsyncEnumerable<TNode> GetByIds<TNode>(this IEnumerable<TNode> source, IAsyncEnumerable<string> ids)
        where TNode : IWithId =>
        ids.Select(id => source.First(x => x.Id == id));
    
    public static TNode GetById<TNode>(this IEnumerable<TNode> source, IWithId other)
        where TNode : IWithId =>
        source.First(x => x.Id == other.Id);
    
    public static TNode GetById<TNode>(this IEnumerable<TNode> source, string id)
        where TNode : IWithId =>
        source.First(x => x.Id == id);

    /// <summary>
    /// Returns default, which is null for reference types, when no node has the id, instead of
    /// throwing.
    /// </summary>
    public static TNode GetByIdOrNull<TNode>(this IEnumerable<TNode> source, string id)
        where TNode : IWithId =>
        source.FirstOrDefault(x => x.Id == id);
}

internal class FirmwareVersionException : Exception
{
    public FirmwareVersionException() { }
    public FirmwareVersionException(string message) : base(message) { }
    public FirmwareVersionException(string format, params object[] args) : base(string.Format(format, args)) { }
    /// <summary>
    /// The device name is the third format argument, so it appears before the two version numbers
    /// in the message.
    /// </summary>
    public FirmwareVersionException(string device, int expectedVersion, int currentVersion)
        : base(string.Format("Unexpected firmware version on {2}: expected = {0}, current = {1}, ", expectedVersion, currentVersion, device)) { }
    public FirmwareVersionException(string message, Exception innerException) : base(message, innerException) { }
    public FirmwareVersionException(string format, Exception innerException, params object[] args) : base(string.Format(format, args), innerException) { }
}

using SolbeZo.Abstractions;

namespace SolbeZo.Devices.AST;

#nullable enable

/// <summary>
/// Provides indexing and lookup utilities for a collection of networked node devices in the AST system.
/// </summary>
/// <remarks>
/// <para>
/// This class is intended for internal use within the AST controller layer to facilitate fast access,
/// existence checks, and uniqueness enforcement based on network identifiers (hostname and port).
/// </para>
/// <para>
/// It supports AST logic that associates configuration data (NodeData) with live-controllable nodes,
/// ensuring one-to-one mapping between runtime device instances and their corresponding configuration entries.
/// These utilities are crucial for hydration, dynamic updates, and safe reconciliation operations.
/// </para>
/// <para>
/// Note: All matching is based on fully qualified <c>Hostname</c> and <c>Port</c> combinations to enforce uniqueness.
/// </para>
/// </remarks>
internal static class IWithNetworkDetailsExtensions
{
    /// <summary>
    /// Determines whether a node with the specified hostname and port exists in the collection.
    /// </summary>
    /// <typeparam name="T">
    /// A network-capable object implementing <see cref="IWithNetworkDetails"/> — typically a <c>NodeController</c> or <c>NodeData</c>.
    /// </typeparam>
    /// <param name="nodes">
    /// The collection of nodes to search within.
    /// </param>
    /// <param name="Hostname">
    /// The hostname to match against the node's <c>Hostname</c> property.
    /// </param>
    /// <param name="Port">
    /// The port to match against the node's <c>Port</c> property.
    /// </param>
    /// <returns>
    /// <c>true</c> if a node with the specified network details exists; otherwise, <c>false</c>.
    /// </returns>
    public static bool CheckIfNodeExist<T>(this IEnumerable<T> nodes, string Hostname, int Port)
    where T : IWithNetworkDetails
    => nodes.Any(x => x.Hostname.Equals(Hostname) && x.Port == Port);

    /// <summary>
    /// Retrieves the first node in the collection matching the specified hostname and port.
    /// </summary>
    /// <typeparam name="T">
    /// An object implementing <see cref="IWithNetworkDetails"/> — typically a <c>NodeController</c> or <c>NodeData</c>.
    /// </typeparam>
    /// <param name="nodes">
    /// The collection of nodes to search.
    /// </param>
    /// <param name="Hostname">
    /// The hostname to match against the node's <c>Hostname</c> property.
    /// </param>
    /// <param name="Port">
    /// The port to match against the node's <c>Port</c> property.
    /// </param>
    /// <returns>
    /// The first node in the collection that matches both the hostname and port.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown if no matching node is found. Use <see cref="CheckIfNodeExist{T}"/> before calling if needed.
    /// </exception>
    public static T GetNode<T>(this IEnumerable<T> nodes, string Hostname, int Port)
        where T : IWithNetworkDetails
        => nodes.First(x => x.Hostname.Equals(Hostname) && x.Port == Port);
}

/*
 * Implements IMulticastLock with Lock and Unlock methods that do nothing.
 */
using SolbeZo.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata;

namespace SolbeZo.Services;

[ExcludeFromCodeCoverage]
public class DefaultMulticastLock : IMulticastLock
{
    public void Lock(){}

    public void Unlock(){}
}

/*
 * Declares a single hook through which implementers receive exceptions to handle.
 */
using System;

namespace SolbeZo.Abstractions
{
    public interface IErrorHandler
    {
        void HandleError(Exception ex);
    }
}

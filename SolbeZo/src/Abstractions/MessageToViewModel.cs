/*
 * Delegate for sending a plain text message to a view model.
 */
namespace SolbeZo.Abstractions
{
    public delegate void MessageToViewModel(string message);
}

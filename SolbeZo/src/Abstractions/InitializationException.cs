/*
 * Exception for objects not yet initialized; the type overload builds its message from the type
 * name.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Abstractions
{
    public class InitializationException : System.Exception
    {
        public InitializationException(System.Type type) : this($"{type.Name} was not initialized")
        {
        }

        public InitializationException(string message) : base(message)
        {
        }
    }
}

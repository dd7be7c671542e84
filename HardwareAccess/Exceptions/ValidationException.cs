/*
 * Exception carrying only a message, with no inner-exception constructor.
 */
namespace HardwareAccess.Exceptions
{
    public class ValidationException : System.Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}

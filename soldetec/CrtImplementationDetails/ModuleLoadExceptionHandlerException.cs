/*
 * Extends the module load exception with a second, nested exception kept beside the primary inner
 * one. Both go through serialization, the nested one under the key "NestedException", and both
 * appear in ToString.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Runtime.Serialization;
    using System.Security;

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the key that GetObjectData writes; the two strings must match, or GetValue
            // throws because it can't find the entry.
            NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
            GC.KeepAlive(this);
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                return _nestedException;
            }
            set
            {
                _nestedException = value;
            }
        }

        public override string ToString()
        {
            // A missing inner or nested exception becomes empty text, so its section is still
            // printed, with nothing between the start and end markers.
            string innerText = (InnerException != null) ? InnerException.ToString() : string.Empty;
            string nestedText = (NestedException != null) ? NestedException.ToString() : string.Empty;

            // Fills placeholders {0} to {3} in order with the runtime type, the message, the
            // primary exception's text and the nested exception's text.
            string result = string.Format(formatString, GetType(), Message ?? string.Empty, innerText ?? string.Empty, nestedText ?? string.Empty);
            GC.KeepAlive(this);
            return result;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(System.Exception));
            GC.KeepAlive(this);
        }
    }
}

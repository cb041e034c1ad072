/*
 * Pipe-specific I/O exception whose error-code constructor stores the code and marks the server
 * unavailable when the code is file-not-found.
 */
using System.Runtime.Serialization;
using SylaRio.InterProcessComm;

namespace SylaRio.NamedPipes
{
	public class NamedPipeIOException : InterProcessIOException
	{
		public NamedPipeIOException(string text) : base(text) { }

        public NamedPipeIOException(string text, uint errorCode)
            : base(text)
        {
            this.ErrorCode = errorCode;
            // Any other code leaves the inherited flag true.
            if (errorCode == NativeMethods.ERROR_FILE_NOT_FOUND)
            {
                this.IsServerAvailable = false;
            }
        }

        protected NamedPipeIOException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
		}
	}
}

/*
 * Exception for interprocess I/O failures, carrying a numeric error code and a server-availability
 * flag that defaults to true.
 */
using System;
using System.Runtime.Serialization;

namespace SylaRio.InterProcessComm
{
	public class InterProcessIOException : Exception
	{
		public uint ErrorCode;
		public bool IsServerAvailable = true;

		public InterProcessIOException(string text) : base(text) { }

		protected InterProcessIOException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

/*
 * The exception _node_exception throws with the text native code wrote into its message buffer;
 * the protected constructor lets the serializable exception be rebuilt on deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Obbetec.Data.GarveDex
{
	[Serializable]
	public class ServerException : Exception, ISerializable
	{
		protected ServerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public ServerException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public ServerException(string message)
			: base(message)
		{
		}

		public ServerException()
		{
		}
	}
}

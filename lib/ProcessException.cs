/*
 * An exception whose refusal category survives serialization: GetObjectData stores the category as
 * an int under "Type" and the serialization constructor reads it back, so it reaches a remoting
 * caller intact.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.Newsfeed
{
    public enum ProcessExceptionType
    {
        GeneralError = 0,
        DuplicateName = 1,
        NotFound = 2,
        AccessDenied = 3
    }

    /// <summary>A request the service refuses; crosses remoting to the caller.</summary>
    [Serializable]
    public class ProcessException : Exception
    {
        public ProcessException(ProcessExceptionType type, string message)
            : base(message)
        {
            Type = type;
        }

        protected ProcessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must read the same key that GetObjectData writes; GetInt32 throws if the key is
            // missing.
            Type = (ProcessExceptionType)info.GetInt32("Type");
        }

        public ProcessExceptionType Type { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Type", (int)Type);
        }
    }
}

using System;

namespace FSS
{
    /// <summary>One result of a search: an IVAResult or a ConfigResult.</summary>
    public interface IResult
    {
    }

    /// <summary>A notification the server sends for a search: status, results or finished.</summary>
    public interface INotification
    {
    }

    public class MissingDataException : Exception
    {
        public MissingDataException(string message) : base(message) { }
    }

    public class UnknownTidException : Exception
    {
        public UnknownTidException(string message) : base(message) { }
    }

    public class InvalidResultException : Exception
    {
        public InvalidResultException(string message) : base(message) { }
    }
}

namespace JsonRpc
{
    public class ErrorInCommandException : Exception
    {
        public ErrorInCommandException(string message) : base(message) { }
    }
}

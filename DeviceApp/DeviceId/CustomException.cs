using System;

namespace DeviceId
{
    /// <summary>
    /// Signals that PreCheckSetMk's test write did not grow the files by the expected length.
    /// </summary>
    public class SetMkPCFileLengthException : Exception
    {
        public SetMkPCFileLengthException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Signals that no Ethernet adapter was found.
    /// </summary>
    public class EthernetNotFoundException : Exception
    {
        public EthernetNotFoundException(string message) : base(message)
        {
        }
    }

    public class CreateMKFileException : Exception
    {
        public CreateMKFileException(string message) : base(message)
        {
        }
    }
}

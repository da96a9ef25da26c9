/*
 * Defines the exception types the license library raises, separating failures that carry an API
 * status code from HTTP transport, registry, hash and response-check failures; most carry no data
 * beyond their type, so callers tell them apart by catch clause.
 */
using System;

namespace License.Library.Exceptions
{
    public class ApiException : Exception
    {
        public int Status { get; set; }
        /// <summary>
        /// Hides the inherited Message; the constructor gives both the same text, so reading it
        /// through an Exception reference yields the same value.
        /// </summary>
        public string Message { get; set; }

        public ApiException(int status, string message) : base(message)
        {
            Status = status;
            Message = message;
        }
    }

    public class ApiHttpException : Exception
    {
        public ApiHttpException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ApiHttpException(string message) : base(message)
        {
        }
    }

    public class RegistryException : Exception
    {
        public RegistryException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public RegistryException(string message) : base(message)
        {
        }
    }

    public class InvalidHashException: Exception
    {
        public InvalidHashException()
        {
            
        }
    }

    public class InvalidResponseHashException : Exception
    {
        public string ExpectedHash { get; set; }
        public string ReceivedHash { get; set; }

        /// <summary>
        /// No message is passed to the base constructor, so the two hashes are available only
        /// through these properties.
        /// </summary>
        public InvalidResponseHashException(string expected, string received)
        {
            ExpectedHash = expected;
            ReceivedHash = received;
        }
    }

    public class LicenseIpBlockedException : Exception
    {
        public LicenseIpBlockedException()
        {
        }
    }

    public class LicenseResponseInvalidException : Exception
    {

        public LicenseResponseInvalidException()
        {
        }
    }

}

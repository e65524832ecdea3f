using System;

namespace Allevik.Transport
{
    /// <summary>
    /// The reasons the team server gives for refusing a client request.
    /// </summary>
    public enum ClientError
    {
        AccessDenied,
        AccountExceededOrUnpaid,
        Credentials,
        DuplicateLogin,
        Negotiation,
        NonspecificCommunicationFailure,
        NotAuthenticated,
        Onbreak,
        PasswordMissing,
        PermissionDenied,
        PermissionRequired,
        Queued,
        SubscriptionInoperative,
        SubscriptionLimitMet,
        SubscriptionMismatch,
        TeamCommunicationError,
        Timeout,
        Unauthorized,
        Unavailable,
        VersionMismatch,
        WrongPassword
    }

    public class ClientErrorException : Exception
    {
        public ClientErrorException(ClientError clientError, Exception innerException = null)
            : base(clientError.ToString(), innerException)
        {
            ClientError = clientError;
        }

        public ClientError ClientError { get; }
    }

    /// <summary>
    /// The team server could not be reached at all.
    /// </summary>
    public class TeamConnectionFailedException : Exception
    {
        public TeamConnectionFailedException(Exception innerException = null)
            : base("The connection to the team server failed.", innerException)
        {
        }
    }

    /// <summary>
    /// The kind of client a device pairs as.
    /// </summary>
    public enum ClientType
    {
        Solo
    }
}

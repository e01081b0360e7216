/*
 * Carries the result of a request identified by RequestId and RequestType to event handlers: a
 * host name with its addresses and aliases, plus an error code and text. Every value is fixed at
 * construction.
 */
using System;
using System.Net.Sockets;

namespace TcpWorks
{
    /// <summary>
    /// Event arguments for request complete events
    /// </summary>
    public class RequestCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// The error code defaults to 0 and the description to an empty string. The arrays are
        /// stored as given, so later changes the caller makes to them show through.
        /// </summary>
        public RequestCompleteEventArgs(int requestId, int requestType, string hostName,
            string[] hostAddresses, string[] hostAliases, int errorCode = 0, string errorDescription = "")
        {
            RequestId = requestId;
            RequestType = requestType;
            HostName = hostName;
            HostAddresses = hostAddresses;
            HostAliases = hostAliases;
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }
        public int RequestId { get; }
        public int RequestType { get; }
        public string HostName { get; }
        public string[] HostAddresses { get; }
        public string[] HostAliases { get; }
        public int ErrorCode { get; }
        public string ErrorDescription { get; }
    }
}

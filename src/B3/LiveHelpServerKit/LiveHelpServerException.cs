/*
 * Exception for feedback server failures, carrying a LiveHelpServerErrorCode that callers read
 * through Code.
 */
using System;

namespace B3.LiveHelpServerKit
{
    public class LiveHelpServerException : Exception
    {
        public LiveHelpServerException(LiveHelpServerErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public LiveHelpServerErrorCode Code { get; private set; }
    }
}

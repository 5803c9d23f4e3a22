/*
 * Error kinds carried by LiveHelpServerException.Code, numbered from 1.
 */
namespace B3.LiveHelpServerKit
{
    public enum LiveHelpServerErrorCode
    {
        InvalidSecretKey = 1,
        InvalidServerPassword = 2,
        UnknownHelpSystem = 3,
        UnknownUser = 4,
        UnknownComment = 5
    }
}

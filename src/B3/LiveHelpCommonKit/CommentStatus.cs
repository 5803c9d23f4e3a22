/*
 * Review states of a comment; the controller writes them to the database as short.
 */
namespace B3.LiveHelpCommonKit
{
    public enum CommentStatus : byte
    {
        Pending = 0,
        Approved = 1,
        Rejected = 2
    }
}

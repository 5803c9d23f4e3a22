/*
 * Pairs a help system's key with its name for listing and updating.
 */
namespace B3.LiveHelpServerKit
{
    public class FeedbackHelpSystem
    {
        public string LiveHelpKey { get; set; }

        public string HelpSystemName { get; set; }
    }
}

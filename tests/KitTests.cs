/*
 * Unit checks for helper code: StringList quoting, splitting of joined words, IP address
 * conversion and the encoded topic ids.
 */
using System;
using B3.CoreKit;
using B3.LiveHelpKeyKit;
using Xunit;

namespace Feedback.Tests
{
    public class KitTests
    {
        [Fact]
        public void StringListQuotesFieldsHoldingDelimiterQuoteOrLineBreak()
        {
            StringList line = new StringList(',') { "plain", "a,b", "say \"hi\"", "two\nlines", "tab\there" };
            // With a comma delimiter, fields holding the comma, a quote or a line break are quoted
            // with quotes doubled; a tab is left bare.
            Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",tab\there", line.ToString());
            StringList tabbed = new StringList('\t') { "a,b", "tab\there" };
            // With a tab delimiter the tab field is quoted and the comma field is not.
            Assert.Equal("a,b\t\"tab\there\"", tabbed.ToString());
        }

        [Fact]
        public void SplitCasingSeparatesWords()
        {
            Assert.Equal("View Count", "ViewCount".ToSplitCasing());
            Assert.Equal("Csh ID", "CshID".ToSplitCasing());
            // A run of capitals stays one word up to the capital that starts the next word.
            Assert.Equal("CSH Calls", "CSHCalls".ToSplitCasing());
            Assert.Equal("Topic path", "topic path".Capitalize());
        }

        [Fact]
        public void IPv6AddressesBecomeIPv4WhereTheyCan()
        {
            Assert.Equal("192.168.1.20", NetworkHelpers.ConvertToIPV4Address("::ffff:192.168.1.20"));
            Assert.Equal("127.0.0.1", NetworkHelpers.ConvertToIPV4Address("::1"));
            Assert.Equal("10.0.0.1", NetworkHelpers.ConvertToIPV4Address("10.0.0.1"));
            // Mapped and loopback IPv6 become IPv4; other IPv6 and plain IPv4 stay as given.
            Assert.Equal("2001:db8::1", NetworkHelpers.ConvertToIPV4Address("2001:db8::1"));
        }

        [Fact]
        public void EncodedIdsRoundTripAndStayUrlSafe()
        {
            string tid = new LiveHelpOutputEncryptedId("key-1", "Content/Topics/Ünïcode topic?.htm").Encoded;
            // The encoding avoids characters that need escaping in a URL.
            Assert.DoesNotContain(tid, c => "+/=?&".IndexOf(c) >= 0);
            LiveHelpOutputEncryptedId decoded = LiveHelpOutputEncryptedId.Decode(tid);
            Assert.Equal("key-1", decoded.LiveHelpKey);
            Assert.Equal("Content/Topics/Ünïcode topic?.htm", decoded.TopicPath);
            Assert.Null(LiveHelpOutputEncryptedId.Decode(new LiveHelpOutputEncryptedId("key-1", null).Encoded).TopicPath);
            // Decode returns null for input it cannot read, and a null path survives the round
            // trip as null.
            Assert.Null(LiveHelpOutputEncryptedId.Decode("not base64!"));
        }
    }
}

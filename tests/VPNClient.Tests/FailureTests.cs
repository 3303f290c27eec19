/*
 * Tests how core output lines become stored errors, and how error text is sorted into failure
 * kinds for the manager, the user-facing hints and the server skip list. CoreErrorTests feeds
 * lines through RecordCoreOutputForTest and expects LastCoreError and LastServerError to follow
 * different replacement rules. It then checks ClassifyCoreError, and ConnectionFailureHints.Build,
 * which turns error text into a resource key and looks the text up through a supplied function.
 * ServerHealthTrackerTests checks that Classify and ShouldSkip agree on which kinds skip a server,
 * and how a failed server is keyed by host and port.
 */
using System;
using Xunit;
using VPNClient.Properties;
using Kind = VPNClient.SingBoxManager.CoreFailureKind;

namespace VPNClient.Tests
{
    /// <summary>
    /// Shares the machine collection so that core output is never recorded while another test is
    /// running a core.
    /// </summary>
    [Collection("machine")]
    public class CoreErrorTests
    {
        [Fact]
        public void RecordsOnlyErrorLinesAndKeepsServerErrorsApart()
        {
            var manager = Managers.New();
            // WARN and INFO lines are not stored, even when the WARN line mentions a failure.
            manager.RecordCoreOutputForTest("WARN[0001] dial failed: timeout");
            manager.RecordCoreOutputForTest("INFO started");
            Assert.Null(manager.LastCoreError);

            // The stored text has its ANSI color escapes stripped, and this ERROR line becomes
            // both the core error and the server error.
            manager.RecordCoreOutputForTest("\x1b[31mERROR\x1b[0m[0002] outbound/vless[proxy]: dial tcp 127.0.0.1:9: connect: connection refused");
            Assert.Equal("ERROR[0002] outbound/vless[proxy]: dial tcp 127.0.0.1:9: connect: connection refused", manager.LastCoreError);
            Assert.Equal(manager.LastCoreError, manager.LastServerError);

            // A keyword line does not replace a real ERROR line; a later FATAL line does.
            manager.RecordCoreOutputForTest("something failed");
            Assert.StartsWith("ERROR", manager.LastCoreError);
            // FATAL replaces the core error, but the server error keeps the earlier ERROR line.
            manager.RecordCoreOutputForTest("FATAL[0003] decode config: unknown field \"x\"");
            Assert.StartsWith("FATAL", manager.LastCoreError);
            Assert.StartsWith("ERROR", manager.LastServerError);
        }

        /// <summary>
        /// Text that fits several kinds resolves by these rows: a REALITY failure mentioning an i/o
        /// timeout is Rejected, an IPv6 address dialed over plain tcp with WSAEACCES is
        /// LocalBlocked, and a tcp6 dial is Ipv6. Empty or unknown text is None.
        /// </summary>
        [Theory]
        [InlineData("", Kind.None)]
        [InlineData("reality verification failed: i/o timeout", Kind.Rejected)]
        [InlineData("dial tcp [2001:db8::1]:443: WSAEACCES", Kind.LocalBlocked)]
        [InlineData("An attempt was made to access a socket in a way forbidden by its access permissions", Kind.LocalBlocked)]
        [InlineData("dial tcp6 [2001:db8::1]:443: i/o timeout", Kind.Ipv6)]
        [InlineData("dial tcp 127.0.0.1:9: connect: connection refused", Kind.Unreachable)]
        [InlineData("network is unreachable", Kind.Unreachable)]
        [InlineData("decode config at outbounds[0]: invalid uuid", Kind.InvalidConfig)]
        [InlineData("something odd happened", Kind.None)]
        public void ClassifiesCoreErrors(string message, Kind kind)
        {
            Assert.Equal(kind, SingBoxManager.ClassifyCoreError(message));
        }

        [Fact]
        public void HintsComeFromTheResources()
        {
            // Passes the resource manager's GetString as the lookup, so each expected value is the
            // resource text for the key that the error maps to.
            string Hint(string error) => ConnectionFailureHints.Build(error, Resources.ResourceManager.GetString);

            // A null error gets the no-detail text rather than an empty hint.
            Assert.Equal(Resources.ResourceManager.GetString("errorNoDetail"), Hint(null));
            Assert.Equal(Resources.ResourceManager.GetString("errorUnreachable"), Hint("connect: connection refused"));
            Assert.Equal(Resources.ResourceManager.GetString("errorRejected"), Hint("reality handshake failed"));
            Assert.Equal(Resources.ResourceManager.GetString("errorIpv6Broken"), Hint("dial tcp6 x"));
            Assert.Equal(Resources.ResourceManager.GetString("errorInvalidConfig"), Hint("unknown field"));
            Assert.Equal(Resources.ResourceManager.GetString("errorLocalBlocked"), Hint("WSAEACCES"));
            // Each key a hint can use must have non-blank text in the resources.
            Assert.All(new[] { "errorNoDetail", "errorIpv6Broken", "errorUnreachable", "errorRejected", "errorInvalidConfig", "errorLocalBlocked" },
                key => Assert.False(string.IsNullOrWhiteSpace(Resources.ResourceManager.GetString(key))));
            // Unknown text gives an empty hint, and so does a missing lookup or a lookup that
            // returns null.
            Assert.Equal("", Hint("something odd happened"));
            Assert.Equal("", ConnectionFailureHints.Build("timeout", null));
            Assert.Equal("", ConnectionFailureHints.Build("timeout", key => null));
        }
    }

    public class ServerHealthTrackerTests
    {
        [Theory]
        [InlineData(null, "None")]
        [InlineData("reality verification failed: timeout", "BadCredentials")]
        [InlineData("read: unexpected EOF", "Expired")]
        [InlineData("EOFError in parser", "Other")]
        [InlineData("dial tcp: connection refused", "Dead")]
        [InlineData("bad things", "Other")]
        public void ClassifiesAndDecidesTheSkip(string error, string kindName)
        {
            // Kinds come in as names because InlineData needs constant arguments, and they are
            // parsed into the enum here.
            var kind = (ServerFailureKind)Enum.Parse(typeof(ServerFailureKind), kindName);
            Assert.Equal(kind, ServerHealthTracker.Classify(error));
            // Only BadCredentials, Dead and Expired lead to a skip; None and Other do not. "read:
            // unexpected EOF" is Expired, while "EOFError" inside other text is Other.
            bool skip = kind == ServerFailureKind.BadCredentials || kind == ServerFailureKind.Dead || kind == ServerFailureKind.Expired;
            Assert.Equal(skip, ServerHealthTracker.ShouldSkip(kind));
        }

        [Fact]
        public void SkipsAFailedServerUntilCleared()
        {
            // The host is trimmed and matched without regard to case, and the port is part of the
            // key, so 444 stays usable.
            ServerHealthTracker.MarkFailed(" Skip.Example ", 443);
            Assert.True(ServerHealthTracker.IsSkipped("skip.example", 443));
            Assert.False(ServerHealthTracker.IsSkipped("skip.example", 444));
            ServerHealthTracker.ClearFailed("SKIP.example", 443);
            Assert.False(ServerHealthTracker.IsSkipped("skip.example", 443));

            // A blank host is never recorded as skipped.
            ServerHealthTracker.MarkFailed("  ", 443);
            Assert.False(ServerHealthTracker.IsSkipped("  ", 443));
        }
    }
}

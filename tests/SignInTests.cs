/*
 * Checks the session remembered between runs and the browser sign-in that waits for a code on a
 * local address. The session tests save, load and forget through shared static storage. The login
 * tests start a listener, send it HTTP requests and await the code it hands back.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public sealed class RememberedSessionTests
    {
        [Fact]
        public void SaveLoadAndForgetKeepOnlyTheLatestValidSession()
        {
            var until = DateTimeOffset.UtcNow.AddHours(2);
            // Save returns a handle that Forget uses to remove only that session.
            var first = RememberedSession.Save("token-one", until);
            var loaded = RememberedSession.Load();
            Assert.Equal("token-one", loaded.Token);
            // The expiry survives to the second.
            Assert.Equal(until.ToUnixTimeSeconds(), loaded.Until.ToUnixTimeSeconds());
            // Forgetting an older session leaves a newer one in place.
            var second = RememberedSession.Save("token-two", until);
            RememberedSession.Forget(first);
            Assert.Equal("token-two", RememberedSession.Load().Token);
            RememberedSession.Forget(second);
            Assert.Null(RememberedSession.Load());
            // An expired session is not resumed, and is removed.
            RememberedSession.Save("token-old", DateTimeOffset.UtcNow.AddMinutes(-1));
            Assert.Null(RememberedSession.Load());
        }
    }

    public sealed class GoogleBrowserLoginTests
    {
        /// <summary>
        /// A 64-character code, which is accepted where the code short is not.
        /// </summary>
        static readonly string Code = new string('a', 32) + new string('7', 32);

        static async Task<int> Deliver(GoogleBrowserLogin login, string query)
        {
            using (var client = new HttpClient())
                try { return (int)(await client.GetAsync(login.ReturnUri + "?" + query)).StatusCode; }
                catch (HttpRequestException) { return 0; }
        }

        [Fact]
        public async Task ACodeDeliveredToTheLoopbackAddressComesBack()
        {
            using (var login = new GoogleBrowserLogin())
            {
                Assert.StartsWith("http://127.0.0.1:", login.ReturnUri);
                // The wait starts before the code is sent, and it ends once a matching request
                // arrives.
                var waiting = login.WaitForCode("en", CancellationToken.None);
                Assert.Equal(200, await Deliver(login, "state=" + login.State + "&code=" + Code));
                Assert.Equal(Code, await waiting);
            }
        }

        [Fact]
        public async Task AWrongStateIsIgnoredAndAnErrorIsRefused()
        {
            using (var login = new GoogleBrowserLogin())
            {
                var waiting = login.WaitForCode("ms", CancellationToken.None);
                // A wrong state or a malformed code gets 404 and leaves the wait open.
                Assert.Equal(404, await Deliver(login, "state=other&code=" + Code));
                Assert.Equal(404, await Deliver(login, "state=" + login.State + "&code=short"));
                Assert.False(waiting.IsCompleted);
                // An error sent with the right state ends the wait with a PortalError that carries
                // that error.
                await Deliver(login, "state=" + login.State + "&error=access_denied");
                Assert.Equal("access_denied", (await Assert.ThrowsAsync<PortalError>(() => waiting)).Message);
            }
            using (var cancel = new CancellationTokenSource())
            using (var login = new GoogleBrowserLogin())
            {
                var waiting = login.WaitForCode("en", cancel.Token);
                // Cancelling the token ends the wait with a cancellation.
                cancel.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
            }
        }
    }
}

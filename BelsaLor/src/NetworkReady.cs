using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace BelsaLor
{
    /// <summary>A sync started at sign-in or after resume can run before the
    /// network is back. Rather than give up at once, it waits a bounded
    /// time for the network to come up.
    /// </summary>
    public static class NetworkReady
    {
        public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);

        /// <summary>The name lookup is bounded, so a dead DNS server cannot
        /// stall the wait.
        /// </summary>
        public static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(3);

        /// <summary>Checks ready until it is true or max has passed, sleeping
        /// between checks; returns whether it became ready and how long was
        /// waited.
        /// </summary>
        public static Task<(bool ok, TimeSpan waited)> WaitAsync(
            Func<Task<bool>> ready, TimeSpan max, TimeSpan poll,
            Func<Task>? sleep = null, CancellationToken ct = default)
        {
            // The default sleep uses poll, so waited tracks real time only when the supplied sleep
            // lasts poll too.
            sleep ??= () => Task.Delay(poll, ct);
            return Awaited();

            async Task<(bool ok, TimeSpan waited)> Awaited()
            {
                var waited = TimeSpan.Zero;
                // Ready is always checked at least once, and once more after the last sleep. With
                // a 30 s max and a 2 s poll, that is up to 16 checks and 30 s plus the check
                // times.
                while (true)
                {
                    if (await ready()) return (true, waited);
                    // Waited counts sleeps only, not time spent inside ready, so a slow lookup can
                    // stretch the real wait past max.
                    if (waited >= max) return (false, waited);
                    await sleep();
                    waited += poll;
                }
            }
        }

        /// <summary>The production predicate: the network is up and, when a
        /// host is given, that host resolves.
        /// </summary>
        public static Func<Task<bool>> Production(string host)
            => async () => SyncLoop.NetworkUp() && (string.IsNullOrEmpty(host) || await ResolvesAsync(host));

        public static async Task<bool> ResolvesAsync(string host)
        {
            try
            {
                // A cancelled lookup throws, and that is reported as not resolved, the same as a
                // failed one.
                using var cts = new CancellationTokenSource(LookupTimeout);
                // Async, not GetHostAddresses: the synchronous form does not
                // honour LookupTimeout.
                return (await System.Net.Dns.GetHostAddressesAsync(host, cts.Token)).Length > 0;
            }
            catch { return false; }
        }

        /// <summary>The host part of an absolute URL, or empty when there is
        /// none.
        /// </summary>
        public static string HostOf(string link)
            => !string.IsNullOrWhiteSpace(link) && Uri.TryCreate(link, UriKind.Absolute, out var u)
                ? u.Host : "";
    }
}

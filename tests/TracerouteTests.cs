/*
 * Exercises the traceroute test created for the current platform on loopback, localhost and an
 * unresolvable name, checking result fields and hops. The last test switches the shared static
 * platform to Linux and restores it in a finally block, as the others need the default Windows
 * player platform.
 */
using System.Threading.Tasks;
using BQ.Runtime.Shared.Data;
using BQ.Runtime.Shared.Tests;
using DORDAVIA.Data;
using UnityEngine;
using Xunit;

namespace BQ.Tests
{
    public class TracerouteTests
    {
        private static async Task<(bool reached, TracerouteResult result)> Trace(string host)
        {
            // Create must return a test here; triggersError is set so its copy into the result can
            // be checked.
            var test = TracerouteTest.Create(new ConfigTracerouteTest { host = host, triggersError = true });
            var reached = await test.PerformTest();
            return (reached, (TracerouteResult)test.GetResult());
        }

        [Fact]
        public async Task ReachesLoopbackInOneHop()
        {
            var (reached, result) = await Trace("127.0.0.1");

            Assert.True(reached);
            Assert.True(result.destinationReached);
            Assert.True(result.triggersError);
            Assert.Equal("127.0.0.1", result.ipAddress);
            // Loopback is reached directly, so exactly one hop, numbered 1, is expected.
            var hop = Assert.Single(result.hops);
            Assert.Equal(1, hop.hopNum);
            Assert.True(hop.success);
            Assert.Equal("127.0.0.1", hop.ipAddress);
            Assert.Equal("localhost", hop.hostname);
            Assert.True(hop.ttl > 0);
        }

        [Fact]
        public async Task ResolvesHostNameToIPv4()
        {
            var (reached, result) = await Trace("localhost");

            Assert.True(reached);
            Assert.Equal("localhost", result.hostname);
            Assert.Equal("127.0.0.1", result.ipAddress);
            // localhost must resolve to IPv4 loopback, which is also the single hop.
            Assert.Equal("127.0.0.1", Assert.Single(result.hops).ipAddress);
        }

        [Fact]
        public async Task UnresolvableNameIsHandled()
        {
            var (reached, result) = await Trace("no.such.host.invalid");

            Assert.False(reached);
            Assert.Empty(result.hops);
            Assert.NotNull(result.completedTimeStamp); // set only once the caught error is handled
        }

        [Fact]
        public async Task RunsOnlyOnWindows()
        {
            var config = new ConfigTracerouteTest { host = "127.0.0.1" };
            // Created before the platform switch, so this instance exists and its run must fail by
            // itself.
            var test = TracerouteTest.Create(config);
            Application.platform = RuntimePlatform.LinuxPlayer;
            try
            {
                Assert.Null(TracerouteTest.Create(config));
                Assert.False(await test.PerformTest());
                Assert.Empty(((TracerouteResult)test.GetResult()).hops);
            }
            finally
            {
                // Restores the stub's default for the other tests.
                Application.platform = RuntimePlatform.WindowsPlayer;
            }
        }
    }
}

/*
 * Runs a Windows-only traceroute through the native ICMP helper library and records each hop in a
 * result object that the base test class can read back. A static constructor gives the base class
 * a factory for this type, and the constructor adds the Windows editor and player to the supported
 * platforms. PerformTest resolves the configured host. It then sends echo requests with TTL 1, 2,
 * 3 and so on, each tried up to three times. It stops when the destination itself answers, when
 * six hops in a row stay silent, or when the hop limit is reached. WasSuccessful and GetResult
 * only read what PerformTest leaves in the result.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using BQ.Runtime.Shared.Data;
using BQ.Runtime.Shared.Tests;
using UnityEngine;
using DORDAVIA.Data;

namespace DORDAVIA.Tests
{
    public class TracerouteWindowsTest : TracerouteTest
    {
        private readonly ConfigTracerouteTest _tracerouteConfig;
        /// <summary>
        /// Filled in by PerformTest; its hops list is appended to and never cleared in this class,
        /// so a second run on the same instance adds hops after those of the first run.
        /// </summary>
        private readonly TracerouteResult _result;

        /// <summary>
        /// Highest TTL tried; with 30, the loop probes at most 30 hops, each with up to three
        /// attempts.
        /// </summary>
        private int _maxHops = 30;
        /// <summary>
        /// Wait per attempt in milliseconds, passed to IcmpSendEcho2.
        /// </summary>
        private int _timeout = 1000;

        static TracerouteWindowsTest()
        {
            // Runs once before the type is first used and hands the base class a delegate that
            // builds this test from a config.
            RegisterFactory(static (config) => new TracerouteWindowsTest(config));
        }

        public TracerouteWindowsTest(ConfigTracerouteTest config) : base(config)
        {
            _tracerouteConfig = config;
            _result = new TracerouteResult();
            // The platforms list belongs to the base class; PerformTest still checks
            // Application.platform itself before doing any work.
            _platforms.Add(RuntimePlatform.WindowsEditor);
            _platforms.Add(RuntimePlatform.WindowsPlayer);
        }
        
        public override string ToString()
        {
            return "TracerouteWindowsTest: " + _tracerouteConfig.host;
        }

        public override object GetResult()
        {
            return _result;
        }

        public override bool WasSuccessful()
        {
            // Stays false until a reply comes from the destination address itself, so it is false
            // for an aborted, failed or not yet run test.
            return _result.destinationReached;
        }
        
        /// <summary>
        /// Performs a traceroute to the specified host or IP address.
        /// </summary>
        /// <returns>True if the destination was reached, false otherwise.</returns>
        public override async Task<bool> PerformTest() // Windows Traceroute
        {
            string hostOrIpAddress = _tracerouteConfig.host;
            // Copied before the platform check so the result carries it even when the test returns
            // early.
            _result.triggersError = _tracerouteConfig.triggersError;
            // Check if the platform is Windows
            if (Application.platform != RuntimePlatform.WindowsEditor &&
                Application.platform != RuntimePlatform.WindowsPlayer)
            {
                BQ.Runtime.Shared.BugQuest.Instance.DebugLog("Traceroute is only supported on Windows platforms.");
                return false;
            }

            // Initialize the ICMP handle
            IntPtr icmpHandle = IcmpCreateFile();
            // A zero handle means the native helper could not be created; this return comes before
            // the try, so there is nothing to close.
            if (icmpHandle == IntPtr.Zero)
            {
                BQ.Runtime.Shared.BugQuest.Instance.DebugLog("Failed to create ICMP handle.");
                return false;
            }

            try
            {
                BQ.Runtime.Shared.BugQuest.Instance.DebugLog($"Performing traceroute to {hostOrIpAddress}");
                // Resolve the host to an IP address
                if (!IPAddress.TryParse(hostOrIpAddress, out var ipAddress))
                {
                    // The hostname is recorded only when the input is not a literal IP address.
                    _result.hostname = hostOrIpAddress;
                    var ipAddresses = await Task.Run(() => Dns.GetHostAddressesAsync(hostOrIpAddress));
                    if (ipAddresses == null || ipAddresses.Length == 0)
                    {
                        BQ.Runtime.Shared.BugQuest.Instance.DebugLog($"Could not get IP address for {hostOrIpAddress}");
                        return false;
                    }
                
                    // Shuffle the IP addresses to randomize the test targets.
                    var rng = new System.Random();
                    // A random key per element shuffles the list. The loop below takes the first
                    // IPv4 address in shuffled order, or the first address of any family when none
                    // is IPv4. For example, [v6a, v4b, v4c] shuffled to [v6a, v4c, v4b] picks v4c.
                    var shuffledIPAddresses = ipAddresses.OrderBy(x => rng.Next()).ToArray();
                    bool gotAnIp = false;
                    foreach (var resolvedIp in shuffledIPAddresses)
                    {
                        BQ.Runtime.Shared.BugQuest.Instance.DebugLog($"Resolved IP: {resolvedIp}");
                        if (!gotAnIp)
                        {
                            ipAddress = resolvedIp;
                            gotAnIp = true;
                        }
                        
                        if (resolvedIp.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddress = resolvedIp;
                            break;
                        }
                    }
                }

                BQ.Runtime.Shared.BugQuest.Instance.DebugLog(
                    $"Performing traceroute to IP {ipAddress}");
                uint ip = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);

                // Prepare request and reply buffers
                var requestData = System.Text.Encoding.ASCII.GetBytes("Traceroute data");
                // Must hold one reply structure plus the echoed request data.
                var replyBuffer = new byte[1024];
                uint replySize = (uint)replyBuffer.Length;
                
                _result.ipAddress = ipAddress.ToString();

                // Counts silent hops in a row and is reset by any reply.
                int consecutiveHopFailures = 0;
                // Perform traceroute using TTL increments
                for (int ttl = 1; ttl <= _maxHops; ttl++)
                {
                    var hop = new TracerouteHop();
                    hop.hopNum = ttl;
                    // Added before probing so a hop that never answers still appears in the
                    // result, with success left false.
                    _result.hops.Add(hop);

                    var options = new IP_OPTION_INFORMATION
                    {
                        Ttl = (byte)ttl,
                        Tos = 0,
                        Flags = 0,
                        OptionsSize = 0,
                        OptionsData = IntPtr.Zero
                    };

                    bool success = false;
                    // We will try each hop multiple times to account for network instability
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        // The blocking native call runs on a thread pool thread, so the caller is
                        // not stalled for up to _timeout per attempt. The TTL in options decides
                        // how many routers away the probe expires.
                        var result = await Task.Run(() => IcmpSendEcho2(icmpHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ip,
                            requestData, (ushort)requestData.Length, ref options, replyBuffer, replySize,
                            (uint)_timeout));

                        // A nonzero value is the number of replies written to replyBuffer, and the
                        // first reply starts at offset zero.
                        if (result != 0) // Received response
                        {
                            // Parse the reply
                            var handle = GCHandle.Alloc(replyBuffer, GCHandleType.Pinned);
                            ICMP_ECHO_REPLY reply;
                            try
                            {
                                reply = Marshal.PtrToStructure<ICMP_ECHO_REPLY>(handle.AddrOfPinnedObject());
                            }
                            finally
                            {
                                handle.Free();
                            }

                            // reply.Status is not examined, so any reply fills the hop with its
                            // sender's address, whether it comes from a router or from the target.
                            var address = new IPAddress(reply.Address);

                            BQ.Runtime.Shared.BugQuest.Instance.DebugLog(
                                $"Hop {ttl}: {address} - Time: {reply.RoundTripTime}ms TTL: {reply.Ttl}");
                            success = true;
                            consecutiveHopFailures = 0;

                            hop.success = true;
                            hop.ipAddress = address.ToString();
                            hop.roundTripTimeMs = reply.RoundTripTime;
                            hop.ttl = reply.Ttl;
                            
                            try
                            {
                                // A failed reverse lookup is reported through HandleException and
                                // only leaves hostname unset; the hop still counts as answered.
                                var hostEntry = await Task.Run(() => Dns.GetHostEntryAsync(address));
                                if (hostEntry != null)
                                    hop.hostname = hostEntry.HostName;
                            }
                            catch (Exception e)
                            {
                                BQ.Runtime.Shared.BugQuest.Instance.HandleException(e);
                            }

                            // Check if we've reached the destination
                            if (address.MapToIPv4().ToString().Equals(ipAddress.MapToIPv4().ToString()))
                            {
                                BQ.Runtime.Shared.BugQuest.Instance.DebugLog("Traceroute reached the destination.");
                                _result.destinationReached = true;
                                return _result.destinationReached; // Traceroute finished successfully
                            }

                            break; // Exit the retry loop if we got a valid reply
                        }
                        else
                        {
                            BQ.Runtime.Shared.BugQuest.Instance.DebugLog($"Hop {ttl}: Attempt {attempt} timed out.");
                            // A silent hop costs up to about three timeouts plus three one-second
                            // pauses, around six seconds at the defaults.
                            await Task.Delay(1000); // Wait for a moment before the next attempt
                        }
                    }

                    if (!success)
                    {
                        hop.success = false;
                        BQ.Runtime.Shared.BugQuest.Instance.DebugLog($"Hop {ttl}: All attempts failed, moving to next hop.");
                        // The pre-increment makes the sixth silent hop in a row abort: if hops 4
                        // to 9 all fail, the run ends after hop 9.
                        if (++consecutiveHopFailures > 5)
                        {
                            BQ.Runtime.Shared.BugQuest.Instance.DebugLog(
                                $"Consecutive hop failures: {consecutiveHopFailures}. Aborting.");
                            // This return, like the one for the destination, still runs the
                            // finally block but skips the completion timestamp below.
                            return _result.destinationReached;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is reported and swallowed, so execution continues past the finally
                // to stamp the time and return the current flag.
                BQ.Runtime.Shared.BugQuest.Instance.HandleException(e);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns for a failed DNS
                // lookup, a reached destination and an abort.
                IcmpCloseHandle(icmpHandle); // Ensure the ICMP handle is always closed
            }

            // Reached only after all hops are tried or after a caught exception; the format is ISO
            // 8601 round-trip in local time.
            _result.completedTimeStamp = DateTime.Now.ToString("o");
            return _result.destinationReached;
        }

        [DllImport("Iphlpapi.dll", SetLastError = true)]
        private static extern IntPtr IcmpCreateFile(); // Windows only

        [DllImport("Iphlpapi.dll", SetLastError = true)]
        private static extern bool IcmpCloseHandle(IntPtr icmpHandle); // Windows only

        [DllImport("Iphlpapi.dll", SetLastError = true)]
        private static extern uint IcmpSendEcho2(IntPtr icmpHandle, IntPtr Event, IntPtr ApcRoutine,
            IntPtr ApcContext,
            uint destinationAddress, byte[] requestData, ushort requestSize,
            ref IP_OPTION_INFORMATION requestOptions, byte[] replyBuffer, uint replySize,
            uint timeout); // Windows only 

        [StructLayout(LayoutKind.Sequential)]
        private struct IP_OPTION_INFORMATION
        {
            /// <summary>
            /// The fields follow the native option layout in order, and only Ttl is set to a
            /// nonzero value here.
            /// </summary>
            public byte Ttl;
            public byte Tos;
            public byte Flags;
            public byte OptionsSize;
            public IntPtr OptionsData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICMP_ECHO_REPLY
        {
            /// <summary>
            /// The sequential layout follows the native reply record so PtrToStructure can read it
            /// from the start of the buffer. Address holds the responder's bytes in network order,
            /// which IPAddress turns back into dotted form.
            /// </summary>
            public uint Address;
            public uint Status;
            public uint RoundTripTime;
            public ushort DataSize;
            public ushort Reserved;
            public IntPtr Data;
            public byte Ttl;
            public byte Tos;
            public byte Flags;
            public byte OptionsSize;
            public IntPtr OptionsData;
        }
    }
}

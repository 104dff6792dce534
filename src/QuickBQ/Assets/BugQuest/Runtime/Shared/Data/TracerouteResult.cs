/*
 * Serializable traceroute outcome as public fields: target name and address, per-hop details,
 * whether the destination was reached, and a completion timestamp.
 */
using System;
using System.Collections.Generic;

namespace BQ.Runtime.Shared.Data
{
    [Serializable]
    public class TracerouteResult
    {
        public string hostname;
        public string ipAddress;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<TracerouteHop> hops = new List<TracerouteHop>();
        public bool destinationReached;
        public bool triggersError;
        public string completedTimeStamp;
    }

    [Serializable]
    public class TracerouteHop
    {
        public int hopNum;
        public bool success;
        public string ipAddress;
        public string hostname;
        public uint roundTripTimeMs;
        public int ttl;
    }
}

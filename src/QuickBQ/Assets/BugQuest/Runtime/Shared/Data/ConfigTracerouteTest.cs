/*
 * Settings a traceroute test is created from: target host and error flag.
 */
using System;

namespace DORDAVIA.Data
{
    [Serializable]
    public class ConfigTracerouteTest
    {
        public string host;
        public bool triggersError;
    }
}

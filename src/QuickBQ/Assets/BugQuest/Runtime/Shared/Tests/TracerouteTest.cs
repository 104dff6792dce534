using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DORDAVIA.Data;
using UnityEngine;

namespace BQ.Runtime.Shared.Tests
{
    /// <summary>
    /// A traceroute test for some platforms; each subclass registers its factory in its class constructor.
    /// </summary>
    public abstract class TracerouteTest
    {
        /// <summary>
        /// Filled by subclass class constructors that Create forces to run; the first matching
        /// factory in this list wins.
        /// </summary>
        private static readonly List<Func<ConfigTracerouteTest, TracerouteTest>> _factories = new();

        /// <summary>The platforms this test runs on.</summary>
        protected readonly List<RuntimePlatform> _platforms = new();

        /// <summary>
        /// The config is not kept here; each subclass stores what it needs.
        /// </summary>
        protected TracerouteTest(ConfigTracerouteTest config)
        {
        }

        protected static void RegisterFactory(Func<ConfigTracerouteTest, TracerouteTest> factory)
        {
            _factories.Add(factory);
        }

        /// <summary>
        /// Creates the test for the current platform, or null where no registered test runs on it.
        /// </summary>
        public static TracerouteTest Create(ConfigTracerouteTest config)
        {
            // Runs each subclass's class constructor so it registers its factory; it runs at most
            // once, so repeated calls add no duplicates.
            foreach (var type in typeof(TracerouteTest).Assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(TracerouteTest)))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }

            foreach (var factory in _factories)
            {
                // Every factory builds a test before the platform check, and the test's
                // constructor must already have filled _platforms.
                var test = factory(config);
                if (test._platforms.Contains(Application.platform))
                    return test;
            }
            return null;
        }

        public abstract object GetResult();

        public abstract bool WasSuccessful();

        public abstract Task<bool> PerformTest();
    }
}

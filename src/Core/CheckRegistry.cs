using System.Collections.Generic;

namespace PCHealthCheck.Core
{
    // The composition root for detectors. To add a check, implement ICheck and
    // add it here - this is the one place that lists them.
    public static class CheckRegistry
    {
        /// <summary>
        /// A new list is built on every call, so each scan gets fresh check instances.
        /// </summary>
        public static List<ICheck> All()
        {
            return new List<ICheck>
            {
                new WorktreeCheck(),
                new DevProcessCheck(),
                new HelpersCheck(),
                new PhysicalMemoryCheck(),
                new KernelPoolCheck(),
                new MemoryConsumersCheck(),
                new UptimeCheck()
            };
        }
    }
}

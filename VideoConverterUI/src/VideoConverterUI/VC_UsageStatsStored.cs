/*
 * Holds one line of the usage stat file: an application version and its counters.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using PrideVex;

namespace VideoConverterUI
{
    public class VC_UsageStatsStored
    {
        public string Version;
        public List<RegSysUsageStat> Stats;
    }
}

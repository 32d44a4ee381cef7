using System.Collections.Generic;
using System.Diagnostics;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Measures scenarios of the client and writes the figures to the trace file: each scenario has at most one
    /// running measurement, which its start replaces.
    /// </summary>
    public static class PerformanceMeasurement
    {
        /// <summary>
        /// The measured scenarios.
        /// </summary>
        public enum MeasurementScenario
        {
            SHELLAPI_OPERATION,
            NAVIGATION_TREE_LOADING,
        }

        private sealed class Measurement
        {
            internal PerformanceKpiBits Kpis;
            internal Stopwatch Watch;
            internal System.TimeSpan StartCpu;
            internal long StartMemory;
        }

        private static readonly Dictionary<MeasurementScenario, Measurement> _running = new Dictionary<MeasurementScenario, Measurement>();

        /// <summary>
        /// Starts measuring <paramref name="scenario"/> with the figures selected in <paramref name="kpis"/>.
        /// </summary>
        public static void StartMeasurement(MeasurementScenario scenario, PerformanceKpiBits kpis)
        {
            Process process = Process.GetCurrentProcess();
            lock (_running)
            {
                _running[scenario] = new Measurement
                {
                    Kpis = kpis,
                    Watch = Stopwatch.StartNew(),
                    StartCpu = process.TotalProcessorTime,
                    StartMemory = process.WorkingSet64,
                };
            }
            Log.Write(TraceLevel.Info, "PERFORMANCE", scenario + " started");
        }

        /// <summary>
        /// Writes the concatenated <paramref name="args"/> with the time elapsed in the running measurement of
        /// <paramref name="scenario"/>.
        /// </summary>
        public static void LogToMeasurement(MeasurementScenario scenario, params object[] args)
        {
            Measurement m;
            lock (_running)
                _running.TryGetValue(scenario, out m);
            Log.Write(TraceLevel.Info, "PERFORMANCE", scenario + (m != null ? $" +{m.Watch.ElapsedMilliseconds} ms" : "") + ": " + Log.Join(args));
        }

        /// <summary>
        /// Ends the running measurement of <paramref name="scenario"/> and writes its selected figures.
        /// </summary>
        public static void StopMeasurement(MeasurementScenario scenario)
        {
            Measurement m;
            lock (_running)
            {
                if (!_running.TryGetValue(scenario, out m))
                    return;
                _running.Remove(scenario);
            }
            Process process = Process.GetCurrentProcess();
            string figures = "";
            if (m.Kpis.IsSet(PerformanceKpiBits.END_TO_END_RESPONSE_TIME))
                figures += $" time={m.Watch.ElapsedMilliseconds} ms";
            if (m.Kpis.IsSet(PerformanceKpiBits.CPU_MEMORY_CHANGES))
                figures += $" cpu={(process.TotalProcessorTime - m.StartCpu).TotalMilliseconds:0} ms memory={(process.WorkingSet64 - m.StartMemory) / 1024} KB";
            Log.Write(TraceLevel.Info, "PERFORMANCE", scenario + " stopped:" + figures);
        }
    }

    /// <summary>
    /// The figures a performance measurement takes, as a set of bits.
    /// </summary>
    public class PerformanceKpiBits
    {
        /// <summary>Time from the start to the end of the measurement.</summary>
        public const int END_TO_END_RESPONSE_TIME = 0;

        /// <summary>Processor time and working set used during the measurement.</summary>
        public const int CPU_MEMORY_CHANGES = 1;

        private int _bits;

        /// <summary>
        /// Selects figure <paramref name="bit"/>.
        /// </summary>
        public void Set(int bit)
        {
            _bits |= 1 << bit;
        }

        /// <summary>
        /// True when figure <paramref name="bit"/> is selected.
        /// </summary>
        public bool IsSet(int bit)
        {
            return (_bits & (1 << bit)) != 0;
        }
    }
}

/*
 * Process-wide singleton that times named operations and logs each elapsed time, flagging those
 * that ran past their timeout; Start and Stop are matched by name.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using System;
using System.Collections.Concurrent;

namespace TorvinixDeviceSyncer.Tools
{
    public class StopWatches
    {
        private Logger _logger;
        /// <summary>
        /// Maps a name to its UTC start time and its timeout.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tuple<DateTime, TimeSpan>> _stopWatches;
        private static StopWatches _instance = new StopWatches();
        public static StopWatches Instance => _instance;

        private StopWatches()
        {
            _logger = Logger.CreateInstanceLogger(this);
            _stopWatches = new ConcurrentDictionary<string, Tuple<DateTime, TimeSpan>>();
        }

        public void Start(string name, TimeSpan timeout)
        {
            if(_stopWatches.ContainsKey(name))
            {
                _logger.TraceInformation($"Stopwatch {name}: the previous measurement didn't finish. Overwriting...");
            }

            // A second Start with the same name replaces the earlier entry, restarting the
            // measurement.
            _stopWatches[name] = new Tuple<DateTime, TimeSpan>(DateTime.UtcNow, timeout);
        }

        public void Stop(string name)
        {
            // Stop for a name that was never started, or was already stopped, finds nothing and
            // logs nothing. For example, Start with a 2 s timeout followed by Stop after 3 s logs
            // the 3 s span as over the timeout.
            if (_stopWatches.TryRemove(name, out Tuple<DateTime, TimeSpan> value))
            {            
                var span = DateTime.UtcNow - value.Item1;
                if(span > value.Item2)
                {
                    _logger.TraceInformation($"Stopwatch {name}: {span}, greater than the timeout of {value.Item2}");
                }
                else
                    _logger.TraceInformation($"Stopwatch {name}: {span}");
            }
        }

        private void _cleanup()
        {
            foreach (var kvp in _stopWatches)
            {
                var span = DateTime.UtcNow - kvp.Value.Item1;

                if (span > kvp.Value.Item2)
                {
                    _logger.TraceInformation($"Stopwatch {kvp.Key}: took {span}, greater than the timeout of {kvp.Value.Item2}");
                }
            }

            _stopWatches.Clear();
        }
    }
}

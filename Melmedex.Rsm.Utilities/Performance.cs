/*
 * Times named sections of code, but only when the global setting "EnablePerformanceLogging" is on.
 * BeginTimedSection returns either a timer that starts its stopwatch at once and logs the section
 * name, elapsed time and ticks when disposed, or an object whose Dispose does nothing. Callers can
 * therefore wrap code in a using block without checking the setting.
 */
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using System;
using System.Diagnostics;

namespace Melmedex.Rsm.Utilities
{
    public static class Performance
    {
        private static readonly bool _enablePerformanceLogging;

        static Performance()
        {
            // Read once, when the type is first used, so a later change to the setting does not
            // affect this process.
            _enablePerformanceLogging = AppSettingsConfiguration.GlobalSettings.Get<bool>("EnablePerformanceLogging");
        }

        public static IDisposable BeginTimedSection(string name)
        {
            return _enablePerformanceLogging
                ? new SectionTimer(name)
                : (IDisposable)new NoOpDisposableObject();
        }

        private class SectionTimer : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _stopwatch;

            internal SectionTimer(string name)
            {
                _name = name;

                _stopwatch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                _stopwatch.Stop();

                var result = _stopwatch.Elapsed.ToString();
                // ElapsedTicks is in Stopwatch timer ticks, whose length depends on
                // Stopwatch.Frequency; they are not TimeSpan ticks.
                var ticks = _stopwatch.ElapsedTicks;
                LogService.Performance(Locale.Message.Format("Timing : {0} - Result : {1}, Ticks : {2}", _name, result, ticks));
            }
        }

        private class NoOpDisposableObject : IDisposable
        {
            internal NoOpDisposableObject()
            {
            }
            public void Dispose()
            {
            }
        }
    }
}

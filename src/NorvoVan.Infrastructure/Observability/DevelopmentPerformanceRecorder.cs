/*
 * Two IPerformanceRecorder implementations return IDisposable scopes from Measure: one starts a
 * Stopwatch per call and stops it on Dispose, the other returns a scope whose Dispose does
 * nothing.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public sealed class DevelopmentPerformanceRecorder : IPerformanceRecorder
{
    private readonly ILogger<DevelopmentPerformanceRecorder> _logger;

    public DevelopmentPerformanceRecorder(ILogger<DevelopmentPerformanceRecorder> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each call builds a fresh Timing, so nested or concurrent measurements keep separate
    /// stopwatches.
    /// </summary>
    public IDisposable Measure(string operation) => new Timing(operation, _logger);

    private sealed class Timing : IDisposable
    {
        private readonly string _operation;
        private readonly ILogger _logger;
        /// <summary>
        /// Timing begins when the field initializer runs inside Measure, not on first use.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public Timing(string operation, ILogger logger)
        {
            _operation = operation;
            _logger = logger;
        }

        public void Dispose()
        {
            _watch.Stop();
            _ = _operation;
            _ = _logger;
        }
    }
}

public sealed class NullPerformanceRecorder : IPerformanceRecorder
{
    /// <summary>
    /// Empty's Dispose has no effect, so disposing twice is harmless.
    /// </summary>
    public IDisposable Measure(string operation) => new Empty();

    private sealed class Empty : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

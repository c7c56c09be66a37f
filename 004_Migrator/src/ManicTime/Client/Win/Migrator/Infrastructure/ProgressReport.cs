using System;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
    /// <summary>
    /// Draws the migration's progress on the console as a percentage of the whole.
    /// </summary>
    public class ProgressReport
    {
        private double completedPercentage;

        /// <summary>
        /// A step of count items that makes up percentage of the whole; the returned action takes
        /// how many of its items are done.
        /// </summary>
        public Action<long> BeginStep(long count, double percentage)
        {
            double start = this.completedPercentage;
            this.completedPercentage += percentage;
            return done =>
            {
                Console.CursorVisible = false;
                Console.Write($"\r{start + (percentage * Math.Min(done, count) / count):0}%");
            };
        }
    }

    /// <summary>
    /// Names the log scope of a piece of work; the log prints no scope, so none is kept.
    /// </summary>
    public static class LogContext
    {
        public static IDisposable Push(string name) => new Scope();

        private sealed class Scope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

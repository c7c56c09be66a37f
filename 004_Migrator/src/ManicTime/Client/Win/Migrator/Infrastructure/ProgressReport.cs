using System;
using System.Threading;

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
    /// The log scope that the current flow of work is in, as nested names.
    /// </summary>
    public static class LogContext
    {
        private static readonly AsyncLocal<string> CurrentScope = new AsyncLocal<string>();

        public static IDisposable Push(string name)
        {
            string previous = CurrentScope.Value;
            CurrentScope.Value = previous == null ? name : previous + "/" + name;
            return new Scope(() => CurrentScope.Value = previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly Action restore;

            public Scope(Action restore) => this.restore = restore;

            public void Dispose() => this.restore();
        }
    }
}

/*
 * Presents the BITS COM enumerators of download jobs and of their files as ordinary IEnumerable
 * sequences, so callers can walk them with foreach or LINQ. Each enumeration resets the COM
 * enumerator, then asks it for one item at a time until a fetch returns none. The iterators of one
 * wrapper share its single COM enumerator, so two loops interleaved over the same instance move
 * each other's position.
 */
using System.Collections;
using System.Collections.Generic;
using BackgroundCopyManager;

namespace Torritix.Updater.WindowsService.BGComplete
{
    /// The items of a BITS enumerator, from the first.
    public abstract class MsBitsEnumerable<T> : IEnumerable<T> where T : class
    {
        protected abstract void Reset();

        /// The next item, or null after the last.
        protected abstract T Next();

        public IEnumerator<T> GetEnumerator()
        {
            // Resetting first makes every new foreach start at the first item, even if an earlier
            // loop stopped partway through.
            Reset();
            T item;
            // A null from Next ends the sequence, so an enumerator can never yield a null item.
            while ((item = Next()) != null)
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MsBitsJobs : MsBitsEnumerable<IBackgroundCopyJob>
    {
        private readonly IEnumBackgroundCopyJobs _jobs;

        public MsBitsJobs(IEnumBackgroundCopyJobs jobs)
        {
            _jobs = jobs;
        }

        protected override void Reset()
        {
            _jobs.Reset();
        }

        protected override IBackgroundCopyJob Next()
        {
            IBackgroundCopyJob job;
            uint fetched = 0;
            _jobs.Next(1, out job, ref fetched);
            // The fetched count, not the out value, tells whether an item came back; at the end it
            // stays 0 and Next returns null to stop the loop.
            return fetched == 1 ? job : null;
        }
    }

    public class MsBitsFiles : MsBitsEnumerable<IBackgroundCopyFile>
    {
        private readonly IEnumBackgroundCopyFiles _files;

        public MsBitsFiles(IEnumBackgroundCopyFiles files)
        {
            _files = files;
        }

        protected override void Reset()
        {
            _files.Reset();
        }

        protected override IBackgroundCopyFile Next()
        {
            IBackgroundCopyFile file;
            uint fetched = 0;
            _files.Next(1, out file, ref fetched);
            // As with jobs, a count other than 1 means the files are exhausted.
            return fetched == 1 ? file : null;
        }
    }
}

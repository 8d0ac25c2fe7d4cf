using System.Collections.Concurrent;
using System.Threading;

namespace Melradex.Threading
{
    public delegate void ThreadTaskDelegate();

    public class ThreadTask
    {
        public readonly ThreadTaskDelegate Work;

        public ThreadTask(ThreadTaskDelegate work)
        {
            Work = work;
        }
    }

    /// <summary>
    /// A persistent background thread running its queued tasks one after the other, in the order
    /// they were added. A task may loop forever; later tasks then never run.
    /// </summary>
    public class ManagedThread
    {
        readonly BlockingCollection<ThreadTask> tasks = new BlockingCollection<ThreadTask>();

        /// <param name="hardwareThread">Only an affinity hint, which .NET cannot apply.</param>
        public ManagedThread(int hardwareThread)
        {
            new Thread(Run) { IsBackground = true, Name = "ManagedThread " + hardwareThread }.Start();
        }

        public void AddTask(ThreadTask task)
        {
            tasks.Add(task);
        }

        void Run()
        {
            foreach (ThreadTask task in tasks.GetConsumingEnumerable())
                task.Work();
        }
    }

    public static class ThreadExtensions
    {
        /// <summary>Xbox 360 thread pinning; .NET has no portable equivalent, so it does nothing.</summary>
        public static void SetProcessorAffinity(this Thread thread, int[] hardwareThreads)
        {
        }
    }
}

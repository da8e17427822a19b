// Stand-in for the task framework of Nero.Framework.SmmBasics: a working replacement.
// A TaskScheduler runs its tasks one after another on a worker thread of its own.
namespace Nero.Framework.SmmBasics
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public enum TaskPriority
    {
        Normal,
        MultiThreadDevOpr
    }

    public class TaskCompletedEventArgs : EventArgs
    {
        public TaskCompletedEventArgs(Task task)
        {
            this.Task = task;
        }

        public Task Task { get; private set; }
    }

    public abstract class Task : IDisposable
    {
        protected Task(TaskPriority priority)
        {
        }

        public event EventHandler<TaskCompletedEventArgs> Completed;

        public TaskScheduler Owner { get; internal set; }

        public bool IsAborted { get; private set; }

        public void Abort()
        {
            this.IsAborted = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual void OnTaskStarted()
        {
        }

        protected abstract bool ProcessChunk();

        internal void Run()
        {
            if (!this.IsAborted)
            {
                this.OnTaskStarted();
                while (!this.IsAborted && this.ProcessChunk())
                {
                }
            }

            var handler = this.Completed;
            if (handler != null)
            {
                handler(this, new TaskCompletedEventArgs(this));
            }
        }
    }

    public class TaskScheduler
    {
        private readonly Queue<Task> queue = new Queue<Task>();
        private bool running;

        public void Add(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            lock (this.queue)
            {
                task.Owner = this;
                this.queue.Enqueue(task);
                if (!this.running)
                {
                    this.running = true;
                    new Thread(this.Work) { IsBackground = true, Name = "TaskScheduler" }.Start();
                }
            }
        }

        private void Work()
        {
            while (true)
            {
                Task task;
                lock (this.queue)
                {
                    if (this.queue.Count == 0)
                    {
                        this.running = false;
                        return;
                    }

                    task = this.queue.Dequeue();
                }

                try
                {
                    task.Run();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
            }
        }
    }

    public static class Profiler
    {
        public static IDisposable CreateSample(string name)
        {
            return new Sample(name);
        }

        private sealed class Sample : IDisposable
        {
            private readonly string name;
            private readonly DateTime start = DateTime.UtcNow;

            public Sample(string name)
            {
                this.name = name;
            }

            public void Dispose()
            {
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: {1} ms", this.name, (DateTime.UtcNow - this.start).TotalMilliseconds));
            }
        }
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace InteractV.Runtime.Economy
{
    /// <summary>
    /// Writes a state file off the game thread. Only the newest queued content is kept, writes never
    /// overlap, and each write goes to a temporary file first so a broken write cannot leave a
    /// half-written state file. The outcome of the last write is kept for <see cref="ConsumeStatus"/>.
    /// </summary>
    public sealed class StateFileStore
    {
        private readonly Func<string> pathProvider;
        private readonly object sync = new object();
        private byte[] queued;
        private Task writer;
        private string status;

        /// <summary>The path is asked for at every write, so it may change between writes.</summary>
        public StateFileStore(Func<string> pathProvider)
        {
            this.pathProvider = pathProvider;
        }

        /// <summary>
        /// Queues the content for a background write. Content queued before it and not yet written
        /// is dropped; null is ignored.
        /// </summary>
        public void QueueWrite(byte[] payload)
        {
            if (payload == null)
                return;
            lock (sync)
            {
                queued = payload;
                if (writer == null || writer.IsCompleted)
                    writer = Task.Run(new Action(DrainQueue));
            }
        }

        /// <summary>
        /// Writes the content now, after any background write has finished, and drops what was
        /// still queued, since it is older. Null is ignored.
        /// </summary>
        public void WriteNow(byte[] payload)
        {
            if (payload == null)
                return;
            Task running;
            lock (sync)
            {
                queued = null;
                running = writer;
            }
            running?.Wait();
            Write(payload);
        }

        /// <summary>The outcome of the last write since the previous call, or null when there is none.</summary>
        public string ConsumeStatus()
        {
            return Interlocked.Exchange(ref status, null);
        }

        private void DrainQueue()
        {
            while (true)
            {
                byte[] payload;
                lock (sync)
                {
                    payload = queued;
                    queued = null;
                    if (payload == null)
                        return;
                }
                Write(payload);
            }
        }

        private void Write(byte[] payload)
        {
            try
            {
                string path = pathProvider();
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, payload);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temporary, path);
                Interlocked.Exchange(ref status, "saved " + payload.Length + " bytes to " + path);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref status, "failed: " + ex.Message);
            }
        }
    }
}

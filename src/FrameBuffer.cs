namespace CydaTra
{
    using System;
    using System.Threading;
    using BrirarelManagerFiles;

    /// <summary>
    /// Holds video frames for the buffer time and hands each one to OnFrameBuffered, from its own
    /// thread, when the TimeBufferingQueue releases it.
    /// </summary>
    public class FrameBuffer
    {
        /// <summary>
        /// The frame rate TimeBufferingQueue assumes until it has measured one. The queue gets room for
        /// twice the frames of the buffer time at that rate, since it cuts its buffering
        /// whenever the frames that fit last under 85 % of the buffer time.
        /// </summary>
        private const int AssumedFps = 30;

        private readonly TimeBufferingQueue<FrameInfo> _queue;
        private Thread _thread;
        private volatile bool _stopped;

        public event SetPictureHandler OnFrameBuffered;

        public FrameBuffer(int bufferSizeMs)
        {
            var maxQueueSize = 2 * bufferSizeMs * AssumedFps / 1000 + 1;
            _queue = new TimeBufferingQueue<FrameInfo>(DateTime.UtcNow, maxQueueSize, bufferSizeMs);
        }

        public void Add(FrameInfo frame)
        {
            _queue.Enqueue(DateTime.UtcNow, frame);
        }

        public void Start(string name)
        {
            lock (_queue)
            {
                if (_thread != null)
                    return;
                _thread = new Thread(BufferWorkFunc) { IsBackground = true, Name = "FrameBuffer " + name };
                _thread.Start();
            }
        }

        public void Stop()
        {
            _stopped = true;
        }

        public void Clear()
        {
            _queue.Clear();
        }

        private void BufferWorkFunc()
        {
            while (!_stopped)
            {
                var frame = _queue.Dequeue(DateTime.UtcNow);
                if (frame == null)
                {
                    Thread.Sleep(5);
                    continue;
                }
                try
                {
                    var handler = OnFrameBuffered;
                    if (handler != null)
                        handler(frame);
                }
                catch (Exception e)
                {
                    Utils.SLogger.LogException(e);
                }
            }
        }
    }
}

/*
 * Checks three queues on their own, without a server. FrameQueue is bounded, drops its oldest
 * items, and has a wait handle that stays signalled while it holds any. VideoSoundQueue keeps
 * frames from the last key frame on. TimeBufferingQueue holds frames until a buffering time has
 * passed, measured against times the caller passes in, so the tests need no real waiting.
 */
using CydaTra.BrirarelManagerFiles;
using CydaTra.Utils;
using Xunit;

namespace CydaTra.Tests;

public class QueueTests
{
    /// <summary>
    /// Frames are key frames unless told otherwise; only the content type marks the difference.
    /// </summary>
    private static FrameInfo Frame(byte mark, bool key = true) =>
        new() { Frame = new[] { mark }, ContentType = key ? "video/h264; I-frame" : "video/h264; P-frame" };

    [Fact]
    public void FrameQueueDropsOldestAndSignalsWhileNotEmpty()
    {
        var queue = new FrameQueue<int>(3);
        // A new, empty queue leaves its handle unsignalled.
        Assert.False(queue.GetWaitHandle().WaitOne(0));
        for (var i = 1; i <= 5; i++)
            queue.Enqueue(i);
        // Shrinking runs before each enqueue, so one more than the bound is held.
        Assert.Equal(4, queue.Count);
        Assert.True(queue.GetWaitHandle().WaitOne(0));

        // After five enqueues the queue holds 2, 3, 4, 5; 3, 4 and 5 all pass i > 2, yet nothing
        // is taken, so the predicate is checked against the head alone.
        Assert.False(queue.TryDequeue(i => i > 2, out _));
        Assert.True(queue.TryDequeue(i => i == 2, out var taken));
        Assert.Equal(2, taken);
        Assert.Equal(new[] { 3, 4, 5 }, new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue() });
        // Emptying by Dequeue resets the handle.
        Assert.False(queue.GetWaitHandle().WaitOne(0));

        queue.Enqueue(6);
        queue.Clear();
        // Clear resets the handle as well.
        Assert.False(queue.GetWaitHandle().WaitOne(0));
    }

    [Fact]
    public void VideoSoundQueueKeepsFromTheLastKeyFrame()
    {
        var queue = new VideoSoundQueue();
        // Key frames are 1 and 4, so 1, 2 and 3 are dropped once 4 arrives.
        foreach (var frame in new[] { Frame(1), Frame(2, false), Frame(3, false), Frame(4), Frame(5, false) })
            queue.Enqueue(frame);
        Assert.Equal(new byte[] { 4, 5 }, new[] { queue.Dequeue().Frame[0], queue.Dequeue().Frame[0] });
    }

    [Fact]
    public void TimeBufferingQueueReleasesAfterBufferingAndDropsOldestOnOverflow()
    {
        var t0 = DateTime.UtcNow;
        // 3 frames at the assumed 30 fps are 100 ms: buffering becomes 75 % of that, 75 ms.
        var queue = new TimeBufferingQueue<FrameInfo>(t0, 3, 100);
        queue.Enqueue(t0, Frame(1));
        // 50 ms is short of the 75 ms buffering, so nothing is due.
        Assert.False(queue.HasData(t0.AddMilliseconds(50)));
        Assert.Null(queue.Dequeue(t0.AddMilliseconds(50)));
        // 80 ms is past 75 ms, so the frame enqueued at 0 is now due.
        Assert.True(queue.HasData(t0.AddMilliseconds(80)));
        Assert.Equal(1, queue.Dequeue(t0.AddMilliseconds(80)).Frame[0]);

        // Frames 2 to 5 go in at 110, 120, 130 and 140 ms.
        for (byte i = 2; i <= 5; i++)
            queue.Enqueue(t0.AddMilliseconds(90 + 10 * i), Frame(i));
        // Frame 2 fell out; none is due yet, but the queue has waited longer than its buffering.
        Assert.Equal(3, queue.Dequeue(t0.AddMilliseconds(180)).Frame[0]);
        // Of several due frames only the newest comes out.
        Assert.Equal(5, queue.Dequeue(t0.AddMilliseconds(300)).Frame[0]);

        queue.Enqueue(t0.AddMilliseconds(400), Frame(6));
        queue.Clear();
        // After Clear nothing comes out, however late the time asked about.
        Assert.False(queue.HasData(t0.AddSeconds(10)));
        Assert.Null(queue.Dequeue(t0.AddSeconds(10)));

        var sound = new TimeBufferingQueue<SoundFrameInfo>(t0, 3, 100);
        sound.Enqueue(t0, new SoundFrameInfo { Frame = new byte[160], SoundFormat = AudioCodec.G711U });
        // The same queue type also carries SoundFrameInfo.
        Assert.Equal(AudioCodec.G711U, sound.Dequeue(t0.AddMilliseconds(80)).SoundFormat);
    }
}

/*
 * Plays live audio by turning queued mu-law sound frames into 16-bit PCM samples for a media
 * element. Other code fills the frame queue from GetQueue. Each audio sample request starts a
 * worker thread that waits for a frame, trims the queue if it has grown too long, decodes the
 * frame and reports one sample with a running timestamp. CloseMedia sets a volatile stop flag that
 * waiting workers check once a second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Threading;

namespace CydaTra.Sound
{
    public class BrirarelAudioMediaStreamSource : MediaStreamSource
    {
        private readonly WaveFormatEx _waveFormat;

        private MediaStreamDescription _audioDesc;

        private long _currentTimeStamp;

        /// <summary>
        /// Output format: 8000 samples per second, mono, 16-bit, so ByteRate is 8000 × 1 × 2 =
        /// 16000 bytes per second.
        /// </summary>
        private const int SampleRate = 8000;
        private const int ChannelCount = 1;
        private const int BitsPerSample = 16;
        private const int ByteRate = 16000;

        /// <summary>
        /// Shared between the producers that fill it and the worker threads that drain it under a
        /// lock on this same object.
        /// </summary>
        private readonly Utils.FrameQueue<CydaTra.BrirarelManagerFiles.SoundFrameInfo> _frameQueue = new Utils.FrameQueue<CydaTra.BrirarelManagerFiles.SoundFrameInfo>(10);

        private readonly System.Threading.WaitHandle _waitHandle;

        /// <summary>
        /// Trim thresholds counted in frames; _maxQueueSize stays 0 until the first frame with data
        /// sets both in GetAudioSample.
        /// </summary>
        private int _minQueueSize = 1;
        private int _maxQueueSize;

        /// <summary>
        /// Volatile because CloseMedia writes it while worker threads read it between waits.
        /// </summary>
        private volatile bool _stopped;

        private readonly Dictionary<MediaSampleAttributeKeys, string> _emptySampleDict = new Dictionary<MediaSampleAttributeKeys, string>();

        /// <summary>
        /// Passes straight through to the base AudioBufferLength, in milliseconds; the constructor
        /// sets 700.
        /// </summary>
        public int BufferLength
        {
            get { return AudioBufferLength; }
            set { AudioBufferLength = value; }
        }

        public BrirarelAudioMediaStreamSource()
        {
            // FormatTag 1 is plain PCM; BlockAlign works out to 2 bytes per mono 16-bit sample.
            _waveFormat = new WaveFormatEx
            {
                BitsPerSample = BitsPerSample,
                AvgBytesPerSec = ByteRate,
                Channels = ChannelCount,
                BlockAlign = (BitsPerSample / 8 ) * ChannelCount,
                Ext = null,
                FormatTag = 1,
                SamplesPerSec = SampleRate,
                Size = 0
            };
            _waveFormat.ValidateWaveFormat();

            AudioBufferLength = 700;

            _waitHandle = _frameQueue.GetWaitHandle();
        }

        protected override void OpenMediaAsync()
        {
            var audioStreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            var sourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            var availableStreams = new List<MediaStreamDescription>();

            // The media pipeline reads the stream format from this hex form of the wave format.
            audioStreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = _waveFormat.ToHexString();
            _audioDesc = new MediaStreamDescription(MediaStreamType.Audio, audioStreamAttributes);
            availableStreams.Add(_audioDesc);

            // Zero duration and no seeking mark the stream as live.
            sourceAttributes[MediaSourceAttributesKeys.Duration] = TimeSpan.FromMinutes(0).Ticks.ToString(CultureInfo.InvariantCulture);
            sourceAttributes[MediaSourceAttributesKeys.CanSeek] = false.ToString();

            ReportOpenMediaCompleted(sourceAttributes, availableStreams);
        }

        protected override void CloseMedia()
        {
            _audioDesc = null;
            // Workers still waiting see this within one 1-second poll and return without reporting
            // a sample.
            _stopped = true;
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
        }

        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            // this is called by MediaElement when it's ready for the next Video or Audio MediaStreamSample

            try
            {
                // Each audio request gets its own background thread, so waiting for a frame never
                // blocks the caller; other stream types get no reply.
                if (mediaStreamType == MediaStreamType.Audio)
                {
                    new System.Threading.Thread((p) =>
                                                    {
                                                        try
                                                        {
                                                            GetAudioSample();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Utils.SLogger.LogException(ex);
                                                        }
                                                    })
                        {IsBackground = true}.Start();
                }
            }
            catch (Exception ex)
            {
                Utils.SLogger.LogException(ex);
            }
        }

        void GetAudioSample()
        {

            // Waits in 1-second slices so a stop request is noticed even when no frame arrives.
            while(!_waitHandle.WaitOne(1000))
            {
                if (_stopped)
                    return;// остановлен клиентом
            }

            byte[] buff;

            lock (_frameQueue)
            {
                var info = _frameQueue.Dequeue();
                // Thresholds come from the first frame with data. Example: 160-byte frames give
                // 8000/160 = 50 frames per second, so _minQueueSize = 25 and _maxQueueSize = 50.
                // Frames longer than 8000 bytes give 0 by integer division, leaving _maxQueueSize
                // at 0, so the check runs again on the next frame.
                if (_maxQueueSize == 0 && info.Frame != null)
                {
                    var framesInSec = SampleRate/info.Frame.Length;
                    _minQueueSize = framesInSec/2;
                    _maxQueueSize = _minQueueSize + framesInSec / 2;
                }

                // With the 50/25 example, a queue of 51 frames is drained until 26 remain, and
                // only the last frame taken out is played.
                if (_frameQueue.Count > _maxQueueSize)//Слишком много кадров в очереди. Оставим 1(треть/пятую часть секунды) чтобы исключить заметный лаг
                {
                    while (_frameQueue.Count > _minQueueSize + 1)
                    {
                        info = _frameQueue.Dequeue();//читаем только крайний
                    }
                }
                //информация о звуке
                buff = info.Frame;
            }

            var actualStream = new MemoryStream();

            // A frame with no data yields no sample; the method calls itself to wait for the next
            // frame instead.
            if (buff == null)
            {
                GetAudioSample();
                return;
            }
            // Each mu-law byte becomes one 16-bit sample, written as the two bytes from
            // BitConverter, so a 160-byte frame yields 320 bytes.
            for (var i = 0; i < buff.Length; i++)
            {
                var pcm = MuLawDecoder.MuLawDecode(buff[i]);
                actualStream.Write(BitConverter.GetBytes(pcm), 0, 2);
            }

            // The sample covers the whole stream from offset 0 and carries the running timestamp.
            var endBuffer = new MediaStreamSample(
                            _audioDesc,
                            actualStream,
                            0L,
                            buff.Length * 2,
                            _currentTimeStamp,
                            _emptySampleDict);
            // Moves forward by the duration the wave format gives for the PCM byte count, so the
            // next sample starts where this one ends.
            _currentTimeStamp += _waveFormat.AudioDurationFromBufferSize((uint)(buff.Length*2));
            base.ReportGetSampleCompleted(endBuffer);
        }

        /// <summary>
        /// Reports completion at the requested time without moving anything.
        /// </summary>
        protected override void SeekAsync(long seekToTime)
        {
            ReportSeekCompleted(seekToTime);
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
        }

        /// <summary>
        /// Returns the live queue that GetAudioSample locks and drains, so frames enqueued here
        /// feed playback directly.
        /// </summary>
        public Utils.FrameQueue<CydaTra.BrirarelManagerFiles.SoundFrameInfo> GetQueue()
        {
            return _frameQueue;
        }
    }
}

/*
 * Keeps a growable byte buffer filled from a Stream, plus the cursor fields derived parsers use to
 * cut parts out of it. dataSize marks the end of valid bytes and currentPos the start of
 * unconsumed ones; tailSize is their difference. UpdateBuffer appends with a blocking read and
 * CheckAndResize grows the array first. GetNextData is the override point and returns null here.
 */
using System;
using System.IO;
using System.Threading;
using CydaTra.Utils;

namespace CydaTra
{
    public class GeneralParser
    {
        protected Stream stream;
        protected byte[] buffer;
        /// <summary>
        /// Growth stops with an IOException once buffSize exceeds this limit.
        /// </summary>
        protected const int MaxBuffSize = 20971520;
        protected int MinReceivedBytes;
        protected const int maxRead = 51200;
        protected int dataSize;
        protected int tailSize;
        protected int currentPos;
        protected long fullCount;
        protected int buffSize = 262144;

        readonly ManualResetEvent _readEvent = new ManualResetEvent(false);

        public GeneralParser(Stream stream)
        {
            this.stream = stream;
            buffer = new byte[buffSize];
            currentPos = 0;
            dataSize = 0;
            tailSize = 0;
        }

        void ReadCallBack(IAsyncResult asyncResult)
        {
            CheckAndResize(maxRead < buffSize - dataSize ? maxRead : buffSize - dataSize);

            if (!stream.CanRead)
                return;

            int readSize = stream.EndRead(asyncResult);

            if (readSize <= 0)
            {
                stream.Close();
                return;
            }

            dataSize = readSize;
            tailSize = dataSize - currentPos;

            stream.BeginRead(buffer, dataSize, maxRead < buffSize - dataSize ? maxRead : buffSize - dataSize, ReadCallBack, null);
        }

        void CallBack(IAsyncResult asyncResult)
        {
            _readEvent.Set();
        }

        /// <summary>
        /// Returns the byte count read. A zero count means the stream has ended, and MainParser
        /// passes that on as a null part. fullCount is a running total of all bytes read.
        /// </summary>
        public int UpdateBuffer(int portion)
        {
            CheckAndResize(portion);

            int readSize = stream.Read(buffer, dataSize, portion);

            dataSize += readSize;
            tailSize = dataSize - currentPos;
            fullCount += readSize;
            return readSize;
        }


        /// <summary>
        /// Grows by exactly portion per step, testing the limit before each resize, so the size can
        /// exceed MaxBuffSize by up to one portion. Example: buffSize 262144, dataSize 250000,
        /// portion 51200 leaves 12144 free, so the buffer grows once to 313344.
        /// </summary>
        public void CheckAndResize(int portion)
        {
            while (buffSize - dataSize < portion)
            {
                if (buffSize > MaxBuffSize)
                    throw new IOException("Буффер кадров достиг " + buffSize + " б (камера шлёт неверные данные)");

                Array.Resize(ref buffer, buffSize + portion);
                buffSize += portion;
            }
        }

        public void CheckAndResize(ref byte[] buff, int _buffSize, int _dataSize, int portion)
        {
            while (_buffSize - _dataSize < portion)
            {
                if (_buffSize > MaxBuffSize)
                    throw new IOException("Буффер кадров достиг " + _buffSize + " б (камера шлёт неверные данные)");

                Array.Resize(ref buff, _buffSize + portion);
                _buffSize += portion;
            }
        }

        public virtual byte[] GetNextData()
        {
            return null;
        }
    }
}

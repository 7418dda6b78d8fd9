/*
 * Splits a byte stream into parts, each a text header of CRLF-terminated lines followed by a body
 * whose length the header gives. GetNextData loops until a part is ready. Once a header is read
 * and enough bytes are buffered, it copies out exactly that many bytes. Otherwise it tries to
 * parse a header, compacts the buffer when free space drops below one read, and reads more,
 * returning null at end of stream. Header values stay readable through the properties until a
 * later part's header replaces them.
 */
using System;
using System.Text;
using System.IO;
using CydaTra.Utils;

namespace CydaTra
{
    public class MainParser : GeneralParser
    {
        public MainParser(Stream stream) : base(stream)
        {
            // That length is 14, so a header parse is only tried once more than 14 unconsumed
            // bytes are buffered.
            MinReceivedBytes = "Content-Length".Length;

            hasHeader = false;
            contentLength = -1;
            contentType = string.Empty;
        }

        #region Инициализация

        bool hasHeader;
        string contentType;
        int contentLength;

        /// <summary>
        /// GetNextData never resets this field, nor the timestamp and query id fields. A value from
        /// an earlier part therefore carries into later parts whose header lacks that line.
        /// </summary>
        public String SubContentType;

        string timeStamp;
        string _zonedTimeStamp;
        string binaryTimestamp;
        string queryId;

        public string TimeStamp 
        {
            get
            {
                return timeStamp;
            }
        }

        public string ZonedTimeStamp
        {
            get
            {
                return _zonedTimeStamp;
            }
        }

        public string BinaryTimestamp
        {
            get
            {
                return binaryTimestamp;
            }
        }

        /// <summary>
        /// When no QueryId header has been seen, this returns the Guid.Empty string, so parsing it
        /// yields Guid.Empty instead of failing.
        /// </summary>
        public string QueryId
        {
            get
            {
                if (queryId != null)
                    return queryId;
                return Guid.Empty.ToString();
            }
        }

        /// <summary>
        /// currStart trails i by one byte. A line ends where buffer[currStart] is CR (13) and
        /// buffer[i] is LF (10); the line runs from currEnd up to the CR, and currEnd moves past
        /// the LF. Example: "Content-Length: 5\r\n\r\n" sets the length to 5, then the empty line
        /// ends the header. currentPos lands one past the final LF. Empty lines seen before a
        /// positive length are skipped.
        /// </summary>
        private bool ReadHeader()
        {
            bool headerFinished = false;

            int currStart = currentPos;
            int currEnd = currentPos;

            int i = currentPos + 1;

            while (!headerFinished && i < dataSize)
            {
                if (buffer[currStart] == 13 && buffer[i] == 10)
                {
                    String line = Encoding.UTF8.GetString(buffer, currEnd, currStart - currEnd);
                    currEnd = i + 1;

                    // Both this line and DataLen take the first run of digits, and whichever comes
                    // later wins.
                    if (line.StartsWith("content-length", StringComparison.OrdinalIgnoreCase))
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(line, @"\d+");

                        if(match != System.Text.RegularExpressions.Match.Empty)
                            contentLength = Int32.Parse(match.Value);
                    }

                    if (line.StartsWith("DataLen", StringComparison.OrdinalIgnoreCase))
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(line, @"\d+");

                        if (match != System.Text.RegularExpressions.Match.Empty)
                            contentLength = Int32.Parse(match.Value);
                    }

                    if (line.StartsWith("content-type", StringComparison.OrdinalIgnoreCase))
                    {
                        // Splitting on ':' keeps only the text up to the next colon. The same
                        // holds for BinaryTimestamp and QueryId below.
                        String[] contentTypeParams = line.Split(':');
                        if (contentTypeParams.Length > 1)
                        {
                            contentType = contentTypeParams[1].Trim();
                        }
                    }
                    
                    if(line.StartsWith("subcontent-type", StringComparison.OrdinalIgnoreCase))
                    {
                        String[] subContentTypeParams = line.Split(':');
                        if (subContentTypeParams.Length > 1) 
                        {
                            SubContentType = subContentTypeParams[1].Trim();
                        }
                    }
                    
                    if(line.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase)) 
                    {
                        try
                        {
                            // '.' here matches any character. The first date-and-time-shaped run
                            // is kept, and no match gives an empty string.
                            var match = System.Text.RegularExpressions.Regex.Match(line, @"\d*.\d*.\d* \d*:\d*:\d*");
                            timeStamp = match.ToString();
                        }
                        catch (Exception e)
                        {
                            SLogger.LogException(e);
                        }
                    }

                    if (line.StartsWith("zonedtimestamp", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var match = System.Text.RegularExpressions.Regex.Match(line, @"\d*.\d*.\d* \d*:\d*:\d*.\d*");
                            _zonedTimeStamp = match.ToString();
                        }
                        catch (Exception e)
                        {
                            SLogger.LogException(e);
                        }
                    }

                    if (line.StartsWith("BinaryTimestamp", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] binaryTimestampParams = line.Split(':');
                        if (binaryTimestampParams.Length > 1)
                            binaryTimestamp = binaryTimestampParams[1].Trim();
                    }

                    if (line.StartsWith("QueryId", StringComparison.OrdinalIgnoreCase))
                    {
                        String[] queryIdParams = line.Split(':');
                        if (queryIdParams.Length > 1) {
                            queryId = queryIdParams[1].Trim();
                        }
                    }

                    headerFinished = (line == "") && contentLength > 0;
                }

                currStart = i;
                i++;
            }

            // On an incomplete header the length goes back to -1, so the next attempt rescans from
            // the same currentPos once more bytes have arrived.
            if (headerFinished)
            {
                currentPos = i;
                tailSize = dataSize - currentPos;
            }
            else
                contentLength = -1;

            return headerFinished;
        }
        #endregion

        public override byte[] GetNextData()
        {
            byte[] data = null;

            // Only the length and the content type are cleared per part.
            contentLength = -1;
            contentType = string.Empty;

            while (data == null)
            {
                // A part is ready once its header is parsed and at least contentLength bytes
                // follow currentPos.
                if (tailSize >= contentLength && hasHeader && contentLength > 0)
                {
                    data = new byte[contentLength];
                    Buffer.BlockCopy(buffer, currentPos, data, 0, contentLength);
                    currentPos += contentLength;
                    tailSize = dataSize - currentPos;
                    hasHeader = false;
                    return data;
                }

                if (tailSize > MinReceivedBytes && !hasHeader)
                {
                    hasHeader = ReadHeader();
                }

                if (!hasHeader || (tailSize < contentLength))
                {
                    // When fewer than maxRead bytes are free after dataSize, unconsumed bytes move
                    // to the front. Example: buffSize 262144, dataSize 230000, currentPos 220000
                    // moves 10000 bytes to index 0, leaving 252144 free.
                    if (buffSize - dataSize < maxRead)
                    {
                        if (tailSize != 0 && currentPos != 0)
                        {
                            if (tailSize + currentPos <= buffer.Length)
                            {
                                Buffer.BlockCopy(buffer, currentPos, buffer, 0, tailSize);
                            } else
                            {
                                throw new Exception("Ошибка: "+tailSize+" + "+currentPos+" > "+buffer.Length);
                            }
                        }
                        currentPos = 0;
                        dataSize = tailSize;
                    }

                    // UpdateBuffer still grows the buffer when a large body needs it. A zero-byte
                    // read means end of stream, and FrameReceiver treats the null as a lost
                    // connection.
                    if (UpdateBuffer(maxRead) == 0)
                        return null;
                }
            }

            return data;
        }

        public int ContentLength
        {
            get
            {
                return contentLength;
            }
        }

        public string ContentType
        {
            get
            {
                return contentType;
            }
        }
    }
}

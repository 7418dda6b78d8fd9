/*
 * Holds one received media frame: its bytes plus timestamp, content type, archive flags and the
 * query id used for routing. Copies share the same byte array; SoundFrameInfo adds the audio
 * codec.
 */
using System;
using System.Linq;

namespace CydaTra.BrirarelManagerFiles
{
    public class FrameInfo:IReferencedData
    {
        public byte[] Frame;
        
        public DateTime Received = DateTime.UtcNow;
        public DateTime TimeStamp;
        public bool EndOfArchive;
        public string ContentType = "";
        public bool IsArchive;
        public Guid QueryId;
        /// <summary>
        /// Independent means decodable alone: a JPEG, any content type containing "I-frame", or an
        /// end-of-archive marker.
        /// </summary>
        public bool IsIndependantFrame()
        {
            return EndOfArchive || ContentType == "image/jpeg" || ContentType.Contains("I-frame");
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// The copy shares the Frame array and keeps the original Received time.
        /// </summary>
        public virtual IReferencedData CreateReferencedCopy()
        {
            return new FrameInfo()
                       {
                           Frame =  Frame,
                           TimeStamp =  TimeStamp,
                           EndOfArchive =  EndOfArchive,
                           Received =  Received,
                           ContentType =  ContentType,
                           IsArchive =  IsArchive,
                           QueryId =  QueryId,
                       };
        }
    }

    public class SoundFrameInfo : FrameInfo
    {
        public AudioCodec SoundFormat;

        /// <summary>
        /// MemberwiseClone also copies SoundFormat, which the base copy would drop.
        /// </summary>
        public override IReferencedData CreateReferencedCopy()
        {
            return (IReferencedData)MemberwiseClone();
        }
    }

    public static class FrameInfoExtensions
    {
        public static bool IsMjpegFrame(this FrameInfo frameInfo)
        {
            return frameInfo.ContentType == "image/jpeg";
        }
    }
}

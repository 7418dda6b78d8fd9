namespace CydaTra
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The body UpdateRequest posts to a data session: every query that session is to answer.
    /// </summary>
    public class DataQueryParams
    {
        public List<DataQueryChannelParams> QueryCameras = new List<DataQueryChannelParams>();
    }

    /// <summary>
    /// One query of a channel; the lower-case strings are the server's query options and are left
    /// out when null.
    /// </summary>
    public class DataQueryChannelParams
    {
        public Guid ChannelId;
        public Guid QueryId;
        public bool IsArchive;

        public string isinfochannel;
        public string fullscreen;
        public string fps;
        public string sound;
        public string soundformat;
        public string resolutionx;
        public string resolutiony;
        public string streamtype;
        public string rawh264;
        public string isforward;
        public string starttime;
        public string speed;
        public string oneframeonly;
    }
}

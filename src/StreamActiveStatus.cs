namespace CydaTra
{
    /// <summary>
    /// Whether a receiving stream (or its checker) is still to run; written and read from several threads.
    /// </summary>
    internal class StreamActiveStatus
    {
        private volatile bool _streamActive;

        public bool StreamActive
        {
            get { return _streamActive; }
            set { _streamActive = value; }
        }

        public string ThreadName { get; set; }
    }
}

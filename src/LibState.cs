namespace CydaTra
{
    /// <summary>
    /// Library-wide switches. H.264 is requested unless the caller turns it off, since the library
    /// ships its own H.264 source.
    /// </summary>
    public static class LibState
    {
        private static volatile bool _enableH264 = true;

        public static bool EnableH264
        {
            get { return _enableH264; }
            set { _enableH264 = value; }
        }
    }
}

/*
 * Lists the audio codecs a sound stream may use, with Unknown as the default value.
 */
namespace CydaTra.BrirarelManagerFiles
{
    public enum AudioCodec
    {
        Unknown,
        G711U,
        G711A,
        Pcm,
        Aac,
    }
}

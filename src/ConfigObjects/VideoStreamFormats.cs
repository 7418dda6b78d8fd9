/*
 * Video stream encodings a channel may use; NotSelected is the default.
 */
namespace CydaTra.ConfigObjects
{
    public enum VideoStreamFormats
    {
        NotSelected,
        MJPEG,
        MPEG4_Part2,
        H264
    }
}

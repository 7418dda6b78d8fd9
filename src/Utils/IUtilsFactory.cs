/*
 * Factory interface whose single method supplies an IUtils implementation.
 */
namespace CydaTra.Utils
{
    interface IUtilsFactory
    {
        IUtils GetUtils();
    }
}

/*
 * Declares a factory interface whose single method supplies a BrirarelManager.
 */
namespace CydaTra.BrirarelManagerFiles
{
    interface IBrirarelManagerFactory
    {
        BrirarelManager GetBrirarelManager();
    }
}

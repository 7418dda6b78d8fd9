/*
 * Factory interface whose single method supplies an IConfigLoader.
 */
namespace CydaTra
{
    interface IConfigLoaderFactory
    {
        IConfigLoader GetConfigLoader();
    }
}

/*
 * Gives the whole process one access point for platform helpers and a registry from interface
 * types to implementation types. The three helper factories are fixed when the singleton is built,
 * and each Get method simply asks its factory. Registrations pile up in a dictionary, and
 * GetRealization builds new instances from it on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydaTra.Utils;
using CydaTra.BrirarelManagerFiles;

namespace CydaTra
{
    public class PlatformDependentCreator
    {
        /// <summary>
        /// Created once by the static initializer; the private constructor rules out any other
        /// instance.
        /// </summary>
        private static readonly PlatformDependentCreator ThisInstance = new PlatformDependentCreator();

        private readonly IUtilsFactory _utilsFactory;
        private readonly IConfigLoaderFactory _configLoaderFactory;
        private readonly IBrirarelManagerFactory _brirarelManagerFactory;

        /// <summary>
        /// Keys are interface types; each list holds implementation types in registration order.
        /// </summary>
        private readonly Dictionary<Type, List<Type>> _ifacesRealizationsDict = new Dictionary<Type, List<Type>>();

        private PlatformDependentCreator()
        {
            _utilsFactory = new WebSlUtilsFactory();
            _configLoaderFactory = new ConfigLoaderFactory();
            _brirarelManagerFactory = new MultyServerBrirarelManagerFactory();
        }

        public static PlatformDependentCreator Instance
        {
            get { return ThisInstance; }
        }

        public IUtils GetUtils()
        {
            return _utilsFactory.GetUtils();
        }

        public IConfigLoader GetConfigLoader()
        {
            return _configLoaderFactory.GetConfigLoader();
        }

        public BrirarelManager GetBrirarelManager()
        {
            return _brirarelManagerFactory.GetBrirarelManager();
        }

        /// <summary>
        /// Makes the list the first time an interface is seen. Registering the same implementation
        /// twice for one interface throws, but several different implementations may share one
        /// interface.
        /// </summary>
        public void RegisterInterfaceRealization(Type ifaceType, Type realizationType)
        {
            if (!_ifacesRealizationsDict.ContainsKey(ifaceType))
                _ifacesRealizationsDict.Add(ifaceType,new List<Type>());

            if(_ifacesRealizationsDict[ifaceType].Contains(realizationType))
                throw new Exception("Реализация интерфейса уже зарегистрирована. jkhfawiuw3hgwkj");

            _ifacesRealizationsDict[ifaceType].Add(realizationType);
        }

        /// <summary>
        /// Only the first registered type is used, since the loop returns on its first item. Each
        /// call makes a new instance through Activator.CreateInstance, which needs a public
        /// parameterless constructor. Returns null when nothing is registered for T or when the
        /// created object does not cast to T.
        /// </summary>
        public T GetRealization<T>() where T : class
        {
            if(_ifacesRealizationsDict.ContainsKey(typeof (T)))
                foreach (var t in _ifacesRealizationsDict[typeof (T)])
                    return Activator.CreateInstance(t) as T;
            return null;
        }
    }
}

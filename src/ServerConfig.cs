/*
 * Holds a server's configuration: user group, channel descriptions, root security object and
 * server infos keyed by id. The collections start empty rather than null.
 */
namespace CydaTra
{
    using System.Collections.Generic;
    using ConfigObjects;

    public class ServerConfig
    {
        public UserGroup UserGroup;
        public List<ChannelDescription> AvailableChannels = new List<ChannelDescription>();
        public XmlSecObjectInfo RootSecObject = new XmlSecObjectInfo();
        public Dictionary<System.Guid, XmlServerInfo> Servers = new Dictionary<System.Guid, XmlServerInfo>();
    }
}

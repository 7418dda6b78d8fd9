/*
 * Defines the XML-serialized shapes for server info and for a tree of security objects, each
 * holding child security objects and channel ids. The extension methods flatten that tree. Both
 * walk it depth-first with an explicit stack rather than recursion, so deep trees do not deepen
 * the call stack.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CydaTra.ConfigObjects
{
    [XmlType(TypeName = "ServerInfo")]
    public class XmlServerInfo
    {
        [XmlAttribute("Id")] public Guid Id { get; set; }
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Url")] public string Url { get; set; }
        [XmlAttribute("ConnectionUrl")] public string ConnectionUrl { get; set; }
    }

    [XmlType(TypeName = "SecObjectInfo")]
    public class XmlSecObjectInfo
    {
        [XmlAttribute("Id")]   public Guid Id { get; set; }
        [XmlAttribute("Name")] public string Name { get; set; }

        public override string ToString()
        {
            return Name + " : " + Id;
        }

        /// <summary>
        /// The nested objects form the tree that the extensions walk. The list is created empty, so
        /// a newly constructed object has no children rather than null.
        /// </summary>
        [XmlArray("ChildSecurityObjects")]
        public List<XmlSecObjectInfo> ChildSecObjects = new List<XmlSecObjectInfo>();

        /// <summary>
        /// Serialized as a ChildChannels element holding one ChannelId element per Guid.
        /// </summary>
        [XmlArray("ChildChannels")]
        [XmlArrayItem(ElementName = "ChannelId", Type = typeof(Guid))]
        public List<Guid> ChildChannels = new List<Guid>();
    }
    
    public static class SecObjectExtensions
    {
        public static List<Guid> GetChildChannels(this XmlSecObjectInfo secObject)
        {
            var result = new List<Guid>();

            var stack = new Stack<XmlSecObjectInfo>();
            stack.Push(secObject);
            while (stack.Count > 0)
            {
                var item = stack.Pop();
                foreach (var childSecObject in item.ChildSecObjects)
                {
                    stack.Push(childSecObject);
                }
                // Gathers the ids of the root and every descendant. An id listed under several
                // objects is added once for each listing, and the order follows stack pops, not
                // document order.
                result.AddRange(item.ChildChannels);
            }
            return result;
        }

        public static List<XmlSecObjectInfo> GetChildSecObjects(this XmlSecObjectInfo secObject)
        {
            var result = new List<XmlSecObjectInfo>();

            var stack = new Stack<XmlSecObjectInfo>();
            stack.Push(secObject);
            while (stack.Count > 0)
            {
                var item = stack.Pop();
                foreach (var childSecObject in item.ChildSecObjects)
                {
                    stack.Push(childSecObject);
                }
                // Adds the direct children of each popped item, so the root itself is never
                // included and every descendant appears once per position in the tree.
                result.AddRange(item.ChildSecObjects);
            }
            return result;
        }
    }

}

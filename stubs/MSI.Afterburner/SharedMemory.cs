/*
 * Stand-in for the GPU host's shared memory library. The host keeps a control memory and a
 * hardware monitor memory; this stand-in keeps each as an XML file in the folder that the
 * environment variable MSIAB_SHARED_MEMORY names (MACMSharedMemory.xml, MAHMSharedMemory.xml), in
 * the shape that the remote server answers for /macm and /mahm. No folder or no file means that
 * the host is not running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MSI.Afterburner.Exceptions;

namespace MSI.Afterburner
{
    internal static class SharedMemory
    {
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Returns the path of a memory's file, or throws SharedMemoryNotFound when it is not there.
        /// </summary>
        private static string PathOf(string fileName)
        {
            string folder = Environment.GetEnvironmentVariable("MSIAB_SHARED_MEMORY");
            string path = String.IsNullOrEmpty(folder) ? null : Path.Combine(folder, fileName);
            if (path == null || !File.Exists(path))
            {
                throw new SharedMemoryNotFound();
            }
            return path;
        }

        internal static XmlDocument Open(string fileName)
        {
            XmlDocument memory = new XmlDocument();
            memory.Load(PathOf(fileName));
            return memory;
        }

        /// <summary>
        /// Reads one element of a memory as an object of type T. A serializer made with another
        /// root is not cached by the framework, so it is kept here for the next read.
        /// </summary>
        internal static T Read<T>(XmlNode node)
        {
            XmlSerializer serializer;
            lock (serializers)
            {
                if (!serializers.TryGetValue(typeof(T), out serializer))
                {
                    serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(node.Name));
                    serializers.Add(typeof(T), serializer);
                }
            }
            return (T)serializer.Deserialize(new XmlNodeReader(node));
        }

        /// <summary>
        /// Reads every element that the XPath selects, in their order.
        /// </summary>
        internal static T[] ReadAll<T>(XmlDocument memory, string xpath)
        {
            List<T> entries = new List<T>();
            foreach (XmlNode node in memory.SelectNodes(xpath))
            {
                entries.Add(Read<T>(node));
            }
            return entries.ToArray();
        }

        internal static void Write(string fileName, object memory)
        {
            XmlSerializer serializer = new XmlSerializer(memory.GetType());
            using (StreamWriter writer = new StreamWriter(PathOf(fileName)))
            {
                serializer.Serialize(writer, memory);
            }
        }
    }
}

namespace MSI.Afterburner.Exceptions
{
    /// <summary>
    /// Thrown when the host's shared memory is not there, that is when the host is not running.
    /// </summary>
    public class SharedMemoryNotFound : Exception
    {
        public SharedMemoryNotFound()
            : base("Shared memory not found: the GPU host program is not running")
        {
        }
    }
}

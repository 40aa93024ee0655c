using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace General.IO {
    /// <summary>
    /// Thin wrapper over XmlSerializer. T must be a public type with a parameterless constructor,
    /// and only public read/write members end up in the XML.
    /// </summary>
    internal static class Serializer {

        /// <summary>
        /// Returns a serializer to serialize objects of Type T.
        /// </summary>
        private static XmlSerializer getSerializer<T>() {
            return new XmlSerializer(typeof(T));
        }

        /// <summary>
        /// Writes the object to a file
        /// </summary>
        public static void Save<T>(T o, string fileName) {
            // FileMode.Create truncates an existing file, so a shorter object leaves no stale tail
            // from an earlier save.
            using (FileStream fs = File.Open(fileName, FileMode.Create)) {
                Save(o, fs);
            }
        }

        /// <summary>
        /// Writes the object to a stream.
        /// </summary>
        public static void Save<T>(T o, Stream stream) {
            XmlSerializer serializer = getSerializer<T>();
            // Writes at the stream's current position and leaves the stream open; the caller owns
            // and disposes it.
            serializer.Serialize(stream, o);
        }

        /// <summary>
        /// Serializes the object.
        /// </summary>
        public static byte[] Save<T>(T o) {
            using (MemoryStream ms = new MemoryStream()) {
                Save(o, ms);
                // ToArray returns the whole buffer whatever the position, so no rewind is needed
                // after writing.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serializes an object to a string using the specified encoding.
        /// </summary>
        public static string Save<T>(T o, Encoding encoding) {
            // The XML is written in the given encoding and read back with it; the reader skips a
            // byte order mark.
            using (MemoryStream ms = new MemoryStream()) {
                getSerializer<T>().Serialize(new StreamWriter(ms, encoding), o);
                ms.Position = 0;
                return new StreamReader(ms, encoding).ReadToEnd();
            }
        }

        /// <summary>
        /// Reads an object of type T from a stream.
        /// </summary>
        public static T Load<T>(Stream stream) {
            XmlSerializer serializer = getSerializer<T>();
            return (T)serializer.Deserialize(stream);
        }

        /// <summary>
        /// Reads an object of type T from a file.
        /// </summary>
        public static T Load<T>(FileInfo file) {
            using (FileStream fs = file.Open(FileMode.Open)) {
                return Load<T>(fs);
            }
        }

        /// <summary>
        /// Reads an object of type T from an array containing the serialized data.
        /// </summary>
        public static T Load<T>(byte[] data) {
            using (MemoryStream ms = new MemoryStream(data)) {
                return Load<T>(ms);
            }
        }

        /// <summary>
        /// Reads an object of type T from a string containing the serialized object.
        /// This method assumes ASCII encoding.
        /// </summary>
        public static T Load<T>(string data) {
            // Characters above 127 become '?' in this conversion, so only ASCII content
            // round-trips unchanged.
            return Load<T>(Encoding.ASCII.GetBytes(data));
        }

    }
}

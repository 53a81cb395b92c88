/*
 * Small helpers the processing uses: XML (de)serialization of a settings object to a file and
 * two array extensions.
 */
using System.IO;
using System.Xml.Serialization;

namespace LidarWare.Tools
{
    public static class Serializer
    {
        /// <summary>
        /// The stream is closed even when deserialization throws.
        /// </summary>
        public static T FromXMLFile<T>(string path)
        {
            using (var stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// File.Create truncates any existing file at path before writing.
        /// </summary>
        public static void ToXMLFile<T>(T obj, string path)
        {
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
        }
    }

    public static class ArrayExtensions
    {
        /// <summary>
        /// Each int becomes a float, so values above 2²⁴ in magnitude may round.
        /// </summary>
        public static float[] ToFloatArray(this int[] array)
        {
            var result = new float[array.Length];
            for (int i = 0; i < array.Length; i++)
                result[i] = array[i];
            return result;
        }

        /// <summary>
        /// Sets every element to 0 in place, keeping the array and its length.
        /// </summary>
        public static void ZeroMe(this float[] array)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = 0;
        }
    }
}

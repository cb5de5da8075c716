/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using a MemoryStream as
 * the buffer in both directions.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VoxBoxCompanion.Utilities
{
    class JSONHelper
    {
        public static string Serialize<T>(T obj)
        {
            // Uses the runtime type of obj rather than T, so a derived object is written with its
            // own data contract; a null obj throws here.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, obj);
                // The serializer writes UTF-8.
                string retVal = Encoding.UTF8.GetString(memoryStream.ToArray());
                return retVal;
            }
        }
        public static T Deserialize<T>(string json)
        {
            // The text is turned into UTF-16 bytes before the serializer reads the stream.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                T temp = (T)serializer.ReadObject(stream);
                stream.Close();
                return temp;
            }
        }
    }
}

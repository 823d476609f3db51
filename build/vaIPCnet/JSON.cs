using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace vaIPCnet
{
    public static class JSON
    {
        public static string Serialize<T>(T obj)
        {
            var ser = new DataContractJsonSerializer(obj.GetType());
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            return (T)Deserialize(typeof(T), json);
        }

        public static object Deserialize(System.Type type, string json)
        {
            var ser = new DataContractJsonSerializer(type);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return ser.ReadObject(ms);
        }
    }
}

// Stand-in for the host framework's JSON serializer: hands on to DataContractJsonSerializer, so the keys are the DataMember names.
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.Serializers
{
    public static class JsonSerializer
    {
        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}

using System.Web.Script.Serialization;

namespace ZenvoFen.Companion.Shared
{
    // The one JSON form of the wire and the local files: compact (one line), properties in declaration order.
    public static class JsonCodec
    {
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        public static string Write(object value)
        {
            return Serializer().Serialize(value);
        }

        public static T Read<T>(string json)
        {
            return Serializer().Deserialize<T>(json);
        }
    }
}

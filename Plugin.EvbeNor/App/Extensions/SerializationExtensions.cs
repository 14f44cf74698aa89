/*
 * Thin wrappers that turn objects into XML or JSON strings and back, using XmlSerializer and
 * Json.NET with their default settings.
 */
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.EvbeNor.App.Extensions
{
    /// <summary> Сериализация настроек и моделей в XML и JSON.</summary>
    public static class SerializationExtensions
    {
        public static string ToXml(this object value)
        {
            using (var writer = new StringWriter())
            {
                // The serializer is built for the runtime type, so a derived object keeps its own
                // members. A null value throws here.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T FromXml<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string ToJson(this object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting);
        }

        public static T FromJson<T>(this string json)
        {
            // A JSON null literal gives default(T).
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

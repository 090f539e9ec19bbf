using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace DAQTestWebServer.WebServer
{
    /// <summary>
    /// The JSON text replies of the dashboard's operations. WebOperationContext.CreateTextResponse
    /// and WebFaultException are missing from Mono's System.ServiceModel.Web, and its encoder
    /// sends only its own raw messages, so the text goes out as a JSON-format message read from it.
    /// </summary>
    internal static class TextResponse
    {
        public static Message Create(string json)
        {
            var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max);
            var message = Message.CreateMessage(MessageVersion.None, null, reader);
            message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            return message;
        }
    }
}

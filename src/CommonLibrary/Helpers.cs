using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception and of each inner one, one a line, then the stack trace.
        /// </summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            var text = new StringBuilder();

            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.Message);
            }

            return text.Append(exception.StackTrace).ToString();
        }
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public class LogHelper
    {
        public static readonly LogHelper Instance = new LogHelper();

        public void Error(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// Reads an object of the same type as this one from the xml, taken as bytes in that encoding.
        /// </summary>
        public static object DeserializeFromXml(this object obj, string xml, Encoding encoding)
        {
            using (var stream = new MemoryStream(encoding.GetBytes(xml)))
            {
                return new XmlSerializer(obj.GetType()).Deserialize(stream);
            }
        }
    }
}

/*
 * Converts objects to and from XML with XmlSerializer, which LastStatus uses for its status file.
 */
using log;
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace utilities
{
    public static class ManifestUtil
    {
        public static string SerializeToXmlData<T>(T data, string defaultNamespace)
        {
            try
            {
                // Any error is logged and returns an empty string, so callers get no exception
                // from serializing.
                XmlSerializer serializer = new XmlSerializer(typeof(T), defaultNamespace);
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, data);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ManifestUtil.SerializeToXmlData() fail,errormsg=" + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike serializing, errors here reach the caller; LastStatus catches them when loading.
        /// </summary>
        public static T DeserializeForXmlData<T>(XElement element, string defaultNamespace)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T), defaultNamespace);
            using (var reader = element.CreateReader())
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}

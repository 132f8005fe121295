using System;
using System.Xml;

namespace Ixdalin_CommonPluginFiles
{
    public static class MetadataExtractor
    {
        /// <summary>
        /// Takes the decoder packet out of the metadata XML: the base64 text of the first element
        /// named VCData, in any namespace. Its attribute lastFragment="false" marks a fragment
        /// that more follow; without it the packet is the last fragment. Returns null when the
        /// XML holds no such element, or it or its text is not valid.
        /// </summary>
        public static byte[] GetVCData(string metadataXml, ref bool isLastFrag)
        {
            if (string.IsNullOrEmpty(metadataXml))
            {
                return null;
            }
            try
            {
                var xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(metadataXml);
                var element = xml.SelectSingleNode("//*[local-name()='VCData']") as XmlElement;
                if (element == null)
                {
                    return null;
                }
                byte[] data = Convert.FromBase64String(element.InnerText.Trim());
                isLastFrag = element.GetAttribute("lastFragment") != "false";
                return data;
            }
            catch (Exception e) when (e is XmlException || e is FormatException)
            {
                return null;
            }
        }
    }
}

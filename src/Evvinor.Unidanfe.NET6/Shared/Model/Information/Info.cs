/*
 * Root model of the info XML document listing registered e-mail accounts. The implicit string
 * conversion deserializes it and keeps the parsed text.
 */
#pragma warning disable CS1591

using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [XmlRoot(ElementName = "info")]
    public class Info
    {
        #region Propriedades

        [XmlIgnore]
        internal string XML { get; set; }

        [XmlElement(ElementName = "contaEmail")]
        public List<ContaEmail> ContasEmail { get; set; }

        #endregion Propriedades

        #region Methods

        /// <summary>
        /// Null or blank text is replaced by the serialized form of an Info with an empty account
        /// list, so empty console output still parses. Malformed XML makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static implicit operator Info(string xml)
        {
            var informacoesSerializer = new XmlSerializer(typeof(Info));
            string EnsureXML()
            {
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    return xml;
                }

                var info = new Info
                {
                    ContasEmail = new List<ContaEmail>()
                };

                using (var stringWriter = new StringWriter())
                {
                    informacoesSerializer.Serialize(stringWriter, info);
                    return stringWriter.ToString();
                }
            }

            xml = EnsureXML();

            using (var stringReader = new StringReader(xml))
            {
                var informacoes = (Info)informacoesSerializer.Deserialize(stringReader);
                // Keeps the exact text that was parsed, including the generated default when the
                // input was blank.
                informacoes.XML = xml;
                return informacoes;
            }
        }

        #endregion Methods
    }
}

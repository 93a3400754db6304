/*
 * XML model of one e-mail account entry in the info document read by Info. Each property maps to a
 * child element, except Id, which is the id attribute. Two flags keep their stored form in
 * serialized properties and are exposed through bool wrappers that XmlSerializer ignores.
 */
#pragma warning disable CS1591

using System.Xml.Serialization;

namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [XmlRoot(ElementName = "contaEmail")]
    public class ContaEmail
    {
        #region Propriedades

        [XmlElement(ElementName = "apelido")]
        public string Apelido { get; set; }

        [XmlIgnore]
        public bool AutenticarSMTP
        {
            // Only exactly 1 reads as true, and any other number reads as false. Setting writes
            // back 1 or 0.
            get { return this.AutenticarSMTPField == 1; }
            set { this.AutenticarSMTPField = value ? 1 : 0; }
        }

        [XmlElement(ElementName = "autenticarSMTP")]
        public int AutenticarSMTPField { get; set; }

        [XmlElement(ElementName = "conta")]
        public string Conta { get; set; }

        [XmlElement(ElementName = "email")]
        public string Email { get; set; }

        [XmlElement(ElementName = "enderecoResposta")]
        public object EnderecoResposta { get; set; }

        [XmlElement(ElementName = "erro")]
        public string Erro { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }

        [XmlElement(ElementName = "nome")]
        public object Nome { get; set; }

        [XmlIgnore]
        public bool Padrao
        {
            // The comparison is exact and case-sensitive. "sim", null or a missing element all
            // read as false, and setting false writes "Não".
            get { return this.PadraoField == "Sim"; }
            set { this.PadraoField = value ? "Sim" : "Não"; }
        }

        [XmlElement(ElementName = "padrao")]
        public string PadraoField { get; set; }

        [XmlElement(ElementName = "portaPOP")]
        public int PortaPOP { get; set; }

        [XmlElement(ElementName = "portaSMTP")]
        public int PortaSMTP { get; set; }

        [XmlElement(ElementName = "servidorPOP")]
        public string ServidorPOP { get; set; }

        [XmlElement(ElementName = "servidorSMTP")]
        public string ServidorSMTP { get; set; }

        #endregion Propriedades
    }
}

/*
 * Holds every option for one UniDANFe request. UnidanfeServices serializes it to JSON with nulls
 * omitted, so nullable members left unset are absent from the file. Non-nullable ones such as
 * WaitProcess, SmtpPorta and AcaoDLL are always written. Execute overwrites AcaoDLL and may
 * replace Arquivo, so the caller's instance comes back changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Evvinor.Unidanfe.Enumerations;

namespace Evvinor.Unidanfe.Configurations
{
    [ComVisible(false)]
    public class UnidanfeConfiguration
    {
        /// <summary>
        /// Set when the object is constructed, not when it is executed, so a reused instance keeps
        /// its first timestamp.
        /// </summary>
        public DateTime Data { get; set; } = DateTime.Now;

        /// <summary>
        /// With the default true, UnidanfeServices waits for the work to finish, captures output
        /// and can throw. With false it starts the work and returns at once.
        /// </summary>
        public bool WaitProcess { get; set; } = true;

        public bool GravaLogProcesso { get; set; }

        /// <summary>
        /// UnidanfeServices.Execute overwrites this from its action argument.
        /// </summary>
        public AcoesDLL AcaoDLL { get; set; }

        public int? AlturaImagemAdicional { get; set; }

        public bool? AnexarDFe { get; set; }

        public List<string> Anexos { get; set; }

        /// <summary>
        /// Holds either a path or the document text. Text containing '&lt;' and a '&gt;' past the
        /// first character is written by EnsureArquivoDFe to a temporary "-dfe.xml" file, and this
        /// property is replaced with that file's path.
        /// </summary>
        public string Arquivo { get; set; }

        public string ArquivoAuxiliar { get; set; }

        public string ArquivoEPEC { get; set; }

        public string ArquivoErros { get; set; }

        public string Assunto { get; set; }

        public string BCC { get; set; }

        public bool? Cancelada { get; set; }

        public string CC { get; set; }

        public List<string> ComprovanteTEF { get; set; }

        public string Configuracao { get; set; }

        public int? Copias { get; set; }

        public string CorMarcaDagua { get; set; }

        public bool? Delete { get; set; }

        public string Destinatarios { get; set; }

        public string Email { get; set; }

        public string EmailCC { get; set; }

        public string EmailCCO { get; set; }

        public string EmailRemetente { get; set; }

        public bool? EnviaEmail { get; set; }

        public IgnorarEmailXML? IgnorarEmailXML { get; set; }

        public string ImagemAdicional { get; set; }

        public string Impressora { get; set; }

        public bool? Imprimir { get; set; }

        public bool? ImprimirApenasComprovanteTEF { get; set; }

        public bool? ImprimirIEEmitente { get; set; }

        public bool? ImprimirProdutos { get; set; }

        public bool? ITT { get; set; }

        public bool? ITTP { get; set; }

        public int? LarguraBobina { get; set; }

        public string Logotipo { get; set; }

        public string NFe { get; set; }

        public string NomeImpressao { get; set; }

        public string NomePDF { get; set; }

        public string NomeRemetente { get; set; }

        /// <summary>
        /// When this is blank, request files go under Evvinor_EXE\tmp\evvinor.unidanfe inside
        /// EmbeddedAssembly.CurrentDirectory. Otherwise they go under tmp\evvinor.unidanfe inside
        /// this folder.
        /// </summary>
        public string PastaConfiguracao { get; set; }

        public string PastaLocalQRCode { get; set; }

        public string PastaOriginal { get; set; }

        public string PastaPDF { get; set; }

        public int? PosYMarcaDagua { get; set; }

        public string Remetente { get; set; }

        public string ReplyTo { get; set; }

        public SaidaErros? SaidaErros { get; set; }

        public bool? SmtpAutenticar { get; set; }

        public string SmtpConta { get; set; }

        public string SmtpFormatoRemetente { get; set; }

        public string SmtpEnderecoResposta { get; set; }

        /// <summary>
        /// Plain ints, like SmtpPorta, so they are serialized as 0 when never set.
        /// </summary>
        public int SmtpMaximoEmailsPorHora { get; set; }

        public string SmtpHelo { get; set; }

        public int SmtpPorta { get; set; }

        public string SmtpSenha { get; set; }

        public string SmtpServidor { get; set; }

        public bool? SmtpSSL { get; set; }

        public bool? SmtpTLS { get; set; }

        public string Texto { get; set; }

        public bool? TextoDiagonal { get; set; }

        public string TextoMarcaDAgua { get; set; }

        public bool? Visualizar { get; set; }

        /// <summary>
        /// Creates the list on first use. Duplicates are kept.
        /// </summary>
        public void AddAnexos(string item)
        {
            if (Anexos == null)
            {
                Anexos = new List<string>();
            }

            Anexos.Add(item);
        }

        public string Powered { get; set; }

        public bool? PublicidadeUnidanfe { get; set; }

        public bool? ImprimirDatahoraGeracao { get; set; }

        public bool? ImprimirCampoAssinatura { get; set; }

        public bool? PreencherIdentificacaoEmitente { get; set; }

        public string MensagemContribuinte { get; set; }
    }
}

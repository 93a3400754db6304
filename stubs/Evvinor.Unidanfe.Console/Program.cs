// Stand-in do console do UniDANFe, Evvinor.Unidanfe.Console.exe, que é um programa à parte e não vem com este projeto.
// Ele não gera nem imprime o DANFE, não mostra tela e não envia e-mail: cumpre só o contrato que UnidanfeServices
// usa e grava uma linha em console.log, na pasta de dados, para cada pedido que atende.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Enumerations;
using Evvinor.Unidanfe.Exceptions;
using Evvinor.Unidanfe.Shared.Model.Information;

namespace Evvinor.Unidanfe.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "--monitor")
                {
                    Monitorar(args[1]);
                    return 0;
                }

                var configuration = Ler(args[0]);
                File.Delete(args[0]);

                if (!Enum.TryParse(args[1], true, out AcoesDLL acao))
                {
                    throw new UnidanfeException($"Ação desconhecida: {args[1]}");
                }

                Executar(configuration, acao);
                return 0;
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static UnidanfeConfiguration Ler(string arquivo) => JsonConvert.DeserializeObject<UnidanfeConfiguration>(File.ReadAllText(arquivo));

        private static string PastaDados(UnidanfeConfiguration configuration) =>
            string.IsNullOrWhiteSpace(configuration.PastaConfiguracao) ? Path.Combine(AppContext.BaseDirectory, "Evvinor_EXE") : configuration.PastaConfiguracao;

        private static void Registrar(UnidanfeConfiguration configuration, AcoesDLL acao, string texto)
        {
            var pasta = PastaDados(configuration);
            Directory.CreateDirectory(pasta);
            File.AppendAllText(Path.Combine(pasta, "console.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {acao.ToAction()}: {texto}{Environment.NewLine}");
        }

        private static void Executar(UnidanfeConfiguration configuration, AcoesDLL acao)
        {
            switch (acao)
            {
                case AcoesDLL.ContaEmail:
                    GravarConta(configuration);
                    break;

                case AcoesDLL.InfoContasEmail:
                    var info = LerContas(configuration);
                    System.Console.WriteLine("<UnidanfeResult>");
                    System.Console.WriteLine(Serializar(info));
                    System.Console.WriteLine("</UnidanfeResult>");
                    Registrar(configuration, acao, $"{info.ContasEmail.Count} conta(s) listada(s)");
                    break;

                case AcoesDLL.EmailExt:
                    var destinatarios = string.IsNullOrWhiteSpace(configuration.Destinatarios) ? configuration.Email : configuration.Destinatarios;
                    if (string.IsNullOrWhiteSpace(destinatarios))
                    {
                        throw new UnidanfeException("E-mail sem destinatário.");
                    }

                    var anexos = (configuration.Anexos ?? new List<string>()).Select(anexo => $"; anexo {anexo}");
                    Registrar(configuration, acao, $"para {destinatarios}; assunto {configuration.Assunto}{string.Concat(anexos)}; não enviado (stand-in)");
                    break;

                case AcoesDLL.Envia_Email:
                    Registrar(configuration, acao, $"e-mails pendentes de {PastaDados(configuration)} não enviados (stand-in)");
                    break;

                case AcoesDLL.Configurar:
                case AcoesDLL.Emails:
                    Registrar(configuration, acao, $"tela de {PastaDados(configuration)} não exibida (stand-in)");
                    break;

                case AcoesDLL.Licencas:
                    Registrar(configuration, acao, "nenhuma licença instalada; o stand-in não tem nem concede licença");
                    break;

                default:
                    throw new UnidanfeException($"Ação desconhecida: {acao.ToAction()}");
            }
        }

        private static string ArquivoContas(UnidanfeConfiguration configuration) => Path.Combine(PastaDados(configuration), "contasEmail.xml");

        private static Info LerContas(UnidanfeConfiguration configuration)
        {
            var arquivo = ArquivoContas(configuration);
            return File.Exists(arquivo) ? File.ReadAllText(arquivo) : "";
        }

        private static string Serializar(Info info)
        {
            using var texto = new StringWriter();
            using (var xml = XmlWriter.Create(texto, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                new XmlSerializer(typeof(Info)).Serialize(xml, info);
            }

            return texto.ToString();
        }

        private static void GravarConta(UnidanfeConfiguration configuration)
        {
            if (string.IsNullOrWhiteSpace(configuration.SmtpConta))
            {
                throw new UnidanfeException("Conta de e-mail (SmtpConta) não informada.");
            }

            var info = LerContas(configuration);
            var conta = info.ContasEmail.FirstOrDefault(c => c.Conta == configuration.SmtpConta);
            if (conta == null)
            {
                conta = new ContaEmail
                {
                    Id = info.ContasEmail.Select(c => c.Id).DefaultIfEmpty().Max() + 1,
                    Padrao = info.ContasEmail.Count == 0
                };
                info.ContasEmail.Add(conta);
            }

            conta.Apelido = configuration.SmtpConta;
            conta.Conta = configuration.SmtpConta;
            conta.Email = configuration.Email;
            conta.Nome = configuration.NomeRemetente;
            conta.ServidorSMTP = configuration.SmtpServidor;
            conta.PortaSMTP = configuration.SmtpPorta;
            conta.AutenticarSMTP = configuration.SmtpAutenticar ?? false;
            conta.EnderecoResposta = configuration.SmtpEnderecoResposta;

            Directory.CreateDirectory(PastaDados(configuration));
            File.WriteAllText(ArquivoContas(configuration), Serializar(info));
            Registrar(configuration, AcoesDLL.ContaEmail, $"conta {conta.Id} {conta.Conta} <{conta.Email}> {conta.ServidorSMTP}:{conta.PortaSMTP} gravada");
        }

        private static string NomeMutexMonitor(string pastaTemp)
        {
            var hash = 14695981039346656037UL;
            foreach (var valor in Encoding.UTF8.GetBytes(Path.GetFullPath(pastaTemp).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))
            {
                hash = (hash ^ valor) * 1099511628211UL;
            }

            return $@"Global\Evvinor.Unidanfe.Console.Monitor.{hash:X16}";
        }

        private static void Monitorar(string pastaTemp)
        {
            using var mutex = new Mutex(false, NomeMutexMonitor(pastaTemp));
            try
            {
                if (!mutex.WaitOne(0))
                {
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
            }

            try
            {
                var ultimoArquivoUtc = DateTime.UtcNow;
                while (DateTime.UtcNow - ultimoArquivoUtc < TimeSpan.FromSeconds(3))
                {
                    foreach (var arquivo in new DirectoryInfo(pastaTemp).GetFiles("Evvinor.Unidanfe.Console_*.json").OrderBy(a => a.LastWriteTimeUtc))
                    {
                        if (ProcessarDFe(arquivo.FullName))
                        {
                            ultimoArquivoUtc = DateTime.UtcNow;
                        }
                    }

                    Thread.Sleep(100);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        private static bool ProcessarDFe(string arquivo)
        {
            try
            {
                var configuration = Ler(arquivo);
                if (configuration?.AcaoDLL != AcoesDLL.Dfe)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(configuration.Arquivo) || !File.Exists(configuration.Arquivo))
                {
                    throw new UnidanfeException($"Arquivo do DFe não encontrado: {configuration.Arquivo}");
                }

                new XmlDocument().Load(configuration.Arquivo);
                Registrar(configuration, AcoesDLL.Dfe,
                    $"{configuration.Arquivo}; imprimir {configuration.Imprimir}; visualizar {configuration.Visualizar}; pastaPDF {configuration.PastaPDF}; nomePDF {configuration.NomePDF}; DANFE não gerado (stand-in)");
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (JsonException) when (DateTime.UtcNow - File.GetLastWriteTimeUtc(arquivo) < TimeSpan.FromSeconds(1))
            {
                return false;
            }
            catch (Exception ex)
            {
                File.WriteAllText($"{arquivo}.err", ex.Message);
            }

            File.Delete(arquivo);
            return true;
        }
    }
}

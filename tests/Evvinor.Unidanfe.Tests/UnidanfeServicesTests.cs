/*
 * Each test gets a new instance with its own folder under the system temp path, which it passes as
 * PastaConfiguracao so the console program writes its log and files there. Assertions then read
 * console.log or list files in that folder. Dispose removes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Exceptions;
using Xunit;

namespace Evvinor.Unidanfe.Tests
{
    /// <summary>
    /// Os serviços passam pelo stand-in do console (stubs/), copiado ao lado de Evvinor.Unidanfe.dll.
    /// UnidanfeServices é estático: todos os seus testes ficam nesta classe, que o xunit roda em sequência.
    /// </summary>
    public class UnidanfeServicesTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance per test, so each test runs this initializer again; the N
        /// format gives 32 hex digits with no dashes, which keeps folder names unique.
        /// </summary>
        private readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"evvinor-unidanfe-{Guid.NewGuid():N}")).FullName;

        /// <summary>
        /// The tests expect the services to write their temporary XML and request files under this
        /// subfolder of PastaConfiguracao.
        /// </summary>
        private string PastaTemp => Path.Combine(pasta, "tmp", "evvinor.unidanfe");

        /// <summary>
        /// The file is read fresh on each access; if nothing has been logged yet, reading it throws
        /// FileNotFoundException.
        /// </summary>
        private string Log => File.ReadAllText(Path.Combine(pasta, "console.log"));

        public void Dispose()
        {
            try
            {
                // The delete is recursive. An IOException, such as one caused by a file still in
                // use, leaves the folder behind instead of failing the test.
                Directory.Delete(pasta, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void ExecuteComXmlEmTextoPassaPeloMonitor()
        {
            const string xml = "<NFe><infNFe Id=\"NFe1\"/></NFe>";

            // XML text, not a path, is passed. The service must store it as exactly one *-dfe.xml
            // file with the same content and hand that file's path to the console, which logs, for
            // example, "dfe: <path>; imprimir True".
            UnidanfeServices.Execute(new UnidanfeConfiguration { Arquivo = xml, Imprimir = true, PastaConfiguracao = pasta });

            var arquivoXml = Assert.Single(Directory.GetFiles(PastaTemp, "*-dfe.xml"));
            Assert.Equal(xml, File.ReadAllText(arquivoXml));
            Assert.Contains($"dfe: {arquivoXml}; imprimir True", Log);
        }

        [Fact]
        public void ExecuteComArquivoInexistenteLancaOErroDoMonitor()
        {
            // This file is never created, so the console's not-found error must come back from
            // Execute as a UnidanfeException with exactly that message.
            var arquivo = Path.Combine(pasta, "nfe.xml");

            var erro = Assert.Throws<UnidanfeException>(() => UnidanfeServices.Execute(new UnidanfeConfiguration { Arquivo = arquivo, PastaConfiguracao = pasta }));

            Assert.Equal($"Arquivo do DFe não encontrado: {arquivo}", erro.Message);
        }

        [Fact]
        public void ExecuteComMutexDoMonitorAbandonadoIniciaNovoMonitor()
        {
            // The private name is fetched by reflection for PastaTemp, so it matches the mutex
            // that would guard the monitor of this test's folder.
            var nome = (string)typeof(UnidanfeServices).GetMethod("GetConsoleMonitorMutexName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { PastaTemp });
            using var mutex = new Mutex(false, nome);
            // The thread takes the mutex and ends without releasing it, which leaves the mutex
            // abandoned for the next waiter.
            var monitorEncerrado = new Thread(() => mutex.WaitOne());
            monitorEncerrado.Start();
            monitorEncerrado.Join();

            // Execute runs on a separate task so a hang shows up as a timeout. The test passes
            // only if Execute finishes without throwing within 30 seconds, since Wait returns
            // false on timeout and rethrows any failure.
            var execucao = Task.Run(() => UnidanfeServices.Execute(new UnidanfeConfiguration { Arquivo = "<NFe/>", PastaConfiguracao = pasta }));

            Assert.True(execucao.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ManutencaoContaEmailIncluiEAtualizaAsContasDeGetEmailAccounts()
        {
            // These calls set no PastaConfiguracao, so accounts go to a folder shared across runs;
            // the Guid suffixes keep earlier runs' accounts from matching.
            var primeira = $"vendas-{Guid.NewGuid():N}";
            var segunda = $"fiscal-{Guid.NewGuid():N}";
            UnidanfeConfiguration Conta(string conta, string servidor) =>
                new UnidanfeConfiguration { SmtpConta = conta, Email = $"{conta}@exemplo.com.br", SmtpServidor = servidor, SmtpPorta = 587 };

            UnidanfeServices.ManutencaoContaEmail(Conta(primeira, "smtp.exemplo.com.br"));
            UnidanfeServices.ManutencaoContaEmail(Conta(segunda, "smtp.exemplo.com.br"));
            // A repeated SmtpConta must update the existing account rather than add one;
            // Assert.Single below checks that only one entry has that name.
            UnidanfeServices.ManutencaoContaEmail(Conta(primeira, "smtp.novo.com.br"));
            var contas = UnidanfeServices.GetEmailAccounts();
            // Without SmtpConta the call must fail; Contains allows extra text around the message.
            var erro = Assert.Throws<UnidanfeException>(() => UnidanfeServices.ManutencaoContaEmail(new UnidanfeConfiguration { Email = "sem-conta@exemplo.com.br" }));

            Assert.Equal("smtp.novo.com.br", Assert.Single(contas, c => c.Conta == primeira).ServidorSMTP);
            Assert.Equal($"{segunda}@exemplo.com.br", Assert.Single(contas, c => c.Conta == segunda).Email);
            Assert.Contains("Conta de e-mail (SmtpConta) não informada.", erro.Message);
        }

        [Fact]
        public void EnviarEmailEntregaDestinatariosAssuntoEAnexos()
        {
            var email = new UnidanfeConfiguration { PastaConfiguracao = pasta, Destinatarios = "cliente@exemplo.com.br", Assunto = "NF-e 1" };
            email.AddAnexos("nfe.xml");
            email.AddAnexos("danfe.pdf");

            UnidanfeServices.EnviarEmail(email);

            Assert.Contains("emailext: para cliente@exemplo.com.br; assunto NF-e 1; anexo nfe.xml; anexo danfe.pdf", Log);
        }

        [Theory]
        [InlineData("envia_email")]
        [InlineData("configurar")]
        [InlineData("emails")]
        [InlineData("licencas")]
        public void DisparoETelasChegamAoConsoleComSuaAcao(string acao)
        {
            // Each method takes the data folder as a string, and the key is the action text
            // expected in the log.
            var chamadas = new Dictionary<string, Action<string>>
            {
                ["envia_email"] = UnidanfeServices.DisparaEmail,
                ["configurar"] = UnidanfeServices.ShowConfigurationScreen,
                ["emails"] = UnidanfeServices.ShowEmailScreen,
                ["licencas"] = UnidanfeServices.ShowLicencaScreen
            };

            chamadas[acao](pasta);

            // The leading space and trailing ": " match the log line format "date time action:
            // text", so the action text must appear exactly as the key.
            Assert.Contains($" {acao}: ", Log);
        }

        [Fact]
        public void ConsoleAusenteLancaENaoDeixaOJson()
        {
            // Points the services at an empty folder with no console program, so starting the
            // process throws Win32Exception.
            UnidanfeServices.ConfigureService(Directory.CreateDirectory(Path.Combine(pasta, "sem-console")).FullName);
            try
            {
                Assert.Throws<Win32Exception>(() => UnidanfeServices.ShowConfigurationScreen(pasta));
                // PastaTemp must exist, because GetFiles throws otherwise, and it must hold no
                // leftover .json request after the failed start.
                Assert.Empty(Directory.GetFiles(PastaTemp, "*.json"));
            }
            finally
            {
                // The services are static, so this setting would carry into later tests; it is
                // reset to the library's own folder, where the console program sits.
                UnidanfeServices.ConfigureService(Path.GetDirectoryName(typeof(UnidanfeServices).Assembly.Location));
            }
        }
    }
}

/*
 * Info converts implicitly from a string; these tests parse empty text and a two-account XML
 * document.
 */
using Evvinor.Unidanfe.Shared.Model.Information;
using Xunit;

namespace Evvinor.Unidanfe.Tests
{
    public class InfoTests
    {
        [Fact]
        public void TextoVazioDaInfoSemContas()
        {
            // Empty text must still give a non-null ContasEmail, because Assert.Empty throws on a
            // null collection.
            Info info = "";

            Assert.Empty(info.ContasEmail);
        }

        [Fact]
        public void XmlDaInfoDaAsContasComSeusCampos()
        {
            // The id comes from an attribute, padrao "Sim"/"Não" and autenticarSMTP 1/0 map to
            // booleans, and the second account leaves out apelido, email and servidorSMTP, so
            // parsing must tolerate missing elements.
            Info info = @"<info>
  <contaEmail id=""1""><apelido>vendas</apelido><conta>vendas</conta><email>vendas@exemplo.com.br</email><padrao>Sim</padrao><autenticarSMTP>1</autenticarSMTP><servidorSMTP>smtp.exemplo.com.br</servidorSMTP><portaSMTP>587</portaSMTP></contaEmail>
  <contaEmail id=""2""><conta>fiscal</conta><padrao>Não</padrao><autenticarSMTP>0</autenticarSMTP><portaSMTP>465</portaSMTP></contaEmail>
</info>";

            // Assert.Collection also requires exactly two accounts, in document order.
            Assert.Collection(info.ContasEmail,
                conta =>
                {
                    Assert.Equal(1, conta.Id);
                    Assert.Equal("vendas", conta.Apelido);
                    Assert.Equal("vendas@exemplo.com.br", conta.Email);
                    Assert.Equal("smtp.exemplo.com.br", conta.ServidorSMTP);
                    Assert.Equal(587, conta.PortaSMTP);
                    Assert.True(conta.Padrao);
                    Assert.True(conta.AutenticarSMTP);
                },
                conta =>
                {
                    Assert.Equal(2, conta.Id);
                    Assert.Equal("fiscal", conta.Conta);
                    Assert.Equal(465, conta.PortaSMTP);
                    Assert.False(conta.Padrao);
                    Assert.False(conta.AutenticarSMTP);
                });
        }
    }
}

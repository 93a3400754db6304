/*
 * Checks ToInitDll on three actions, covering a name shortened to "info", a camel-case one and an
 * all-lowercase one that keeps its underscore.
 */
using Evvinor.Unidanfe.Enumerations;
using Xunit;

namespace Evvinor.Unidanfe.Tests
{
    public class AcoesDLLExtensionsTests
    {
        [Theory]
        [InlineData(AcoesDLL.InfoContasEmail, "info")]
        [InlineData(AcoesDLL.ContaEmail, "contaEmail")]
        [InlineData(AcoesDLL.Envia_Email, "envia_email")]
        public void ToInitDllDaOsNomesDoConsoleEAAcaoNasDemais(AcoesDLL acao, string esperado)
        {
            Assert.Equal(esperado, acao.ToInitDll());
        }
    }
}

/*
 * A two-value choice: Tela is 0 and Arquivo is 1.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum SaidaErros
    {
        Tela,
        Arquivo
    }
}

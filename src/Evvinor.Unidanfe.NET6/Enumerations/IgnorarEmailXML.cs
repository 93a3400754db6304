/*
 * A two-value choice: Nao is 0 and Sim is 1.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum IgnorarEmailXML
    {
        Nao,
        Sim
    }
}

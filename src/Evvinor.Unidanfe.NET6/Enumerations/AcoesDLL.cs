/*
 * Actions a request can name; extension methods turn each into text.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum AcoesDLL
    {
        Dfe,
        Configurar,
        Emails,
        Licencas,
        Envia_Email,
        EmailExt,
        InfoContasEmail,
        ContaEmail
    }
}

/*
 * Maps AcoesDLL values to the action strings the console program receives. ToAction lowercases the
 * enum name, and ToInitDll does the same for all but two values.
 */
using System;
using Evvinor.Unidanfe.Enumerations;

public static class AcoesDLLExtensions
{
    public static string ToAction(this AcoesDLL acoes) => acoes.ToString().ToLower();

    public static string ToInitDll(this AcoesDLL acoes)
    {
        var retorno = string.Empty;
        // ContaEmail gives "contaEmail", keeping camel case, where ToAction would give
        // "contaemail". InfoContasEmail gives "info".
        switch (acoes)
        {
            case AcoesDLL.InfoContasEmail:
                retorno = "info";
                break;

            case AcoesDLL.ContaEmail:
                retorno = "contaEmail";
                break;

            default:
                retorno = acoes.ToAction();
                break;
        }

        return retorno;
    }
}

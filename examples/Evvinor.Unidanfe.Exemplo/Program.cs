/*
 * Console front end that maps its first argument to one UnidanfeServices call and prints a
 * confirmation. Every command first runs UnidanfeServices.Prepare. Most commands then build a
 * UnidanfeConfiguration from the remaining positional arguments; disparar and the three screen
 * commands pass nothing, and contas lists GetEmailAccounts. Exit code 0 means success or no
 * arguments; 1 means an unknown command or a UnidanfeException.
 */
using System;
using System.IO;
using System.Linq;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Exceptions;

namespace Evvinor.Unidanfe.Exemplo
{
    internal static class Program
    {
        /// <summary>
        /// Printed for no arguments and for an unknown command; angle-bracket arguments are read by
        /// position, and [anexo ...] means zero or more trailing attachments.
        /// </summary>
        private const string Uso = @"Uso:
  dfe <arquivo.xml | texto XML>
  email <destinatários> <assunto> <texto> [anexo ...]
  disparar
  configurar | emails | licencas
  conta <apelido> <email> <servidor> <porta>
  contas";

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(Uso);
                return 0;
            }

            try
            {
                UnidanfeServices.Prepare();

                switch (args[0])
                {
                    case "dfe":
                        // An existing file is passed as an absolute path, so it no longer depends
                        // on the current directory; anything else is passed unchanged as XML text.
                        // For example, dfe nota.xml sends the full path, while dfe "<NFe/>" sends
                        // the markup itself.
                        UnidanfeServices.Execute(new UnidanfeConfiguration { Arquivo = File.Exists(args[1]) ? Path.GetFullPath(args[1]) : args[1], Imprimir = true });
                        Console.WriteLine("DANFE processado pelo console.");
                        break;

                    case "email":
                        var email = new UnidanfeConfiguration { Destinatarios = args[1], Assunto = args[2], Texto = args[3] };
                        // Arguments from the fifth on are attachments; with exactly four arguments
                        // none is added.
                        foreach (var anexo in args.Skip(4))
                        {
                            email.AddAnexos(anexo);
                        }

                        UnidanfeServices.EnviarEmail(email);
                        Console.WriteLine($"E-mail para {args[1]} entregue ao console.");
                        break;

                    case "disparar":
                        UnidanfeServices.DisparaEmail();
                        Console.WriteLine("Disparo dos e-mails pendentes pedido ao console.");
                        break;

                    case "configurar":
                        UnidanfeServices.ShowConfigurationScreen();
                        Console.WriteLine("Tela de configuração pedida ao console.");
                        break;

                    case "emails":
                        UnidanfeServices.ShowEmailScreen();
                        Console.WriteLine("Tela de e-mails pedida ao console.");
                        break;

                    case "licencas":
                        UnidanfeServices.ShowLicencaScreen();
                        Console.WriteLine("Tela de licenças pedida ao console.");
                        break;

                    case "conta":
                        UnidanfeServices.ManutencaoContaEmail(new UnidanfeConfiguration
                        {
                            SmtpConta = args[1],
                            Email = args[2],
                            SmtpServidor = args[3],
                            SmtpPorta = int.Parse(args[4])
                        });
                        Console.WriteLine($"Conta {args[1]} gravada.");
                        break;

                    case "contas":
                        foreach (var conta in UnidanfeServices.GetEmailAccounts())
                        {
                            Console.WriteLine($"{conta.Id} {conta.Conta} {conta.Email} {conta.ServidorSMTP}:{conta.PortaSMTP}");
                        }

                        break;

                    default:
                        Console.WriteLine(Uso);
                        return 1;
                }

                return 0;
            }
            catch (UnidanfeException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}

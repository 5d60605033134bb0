/*
 * Builds the plug-in class plugins.plugin_simpliss_saogoncalo behind the nfsecomum.IPluginSolucao
 * interface and runs the one operation named by the second argument. The Beltaro operations first
 * read their request from the XML file in the third argument through Le, then pass it on with the
 * URL and the optional certificate. Each branch leaves its text in resposta, which is printed. Bad
 * usage or an unknown operation exits with code 1.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace example
{
    /// <summary>
    /// The host's part: creates the plug-in as the host holds it, reads the operation's input file
    /// and prints resposta.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // The Beltaro operations also read args[2]. With only two arguments that read throws
            // IndexOutOfRangeException, and nothing here catches it.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: example.exe URL OPERACAO [entrada.xml] [certificado.pfx [senha]]");
                return 1;
            }
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_simpliss_saogoncalo();
            string url = args[0];
            string operacao = args[1];
            // Passed on as null when there is no fourth argument. Since the certificate is
            // args[3], some third argument must be given before a certificate can be used.
            X509Certificate2 certificado = null;
            if (args.Length > 3)
            {
                // A missing password becomes "", so a certificate path given alone is opened with
                // an empty password.
                certificado = new X509Certificate2(args[3], args.Length > 4 ? args[4] : "");
            }
            string resposta = null;
            if (operacao == "Versao")
            {
                plugin.Versao(ref resposta);
            }
            else if (operacao == "RetornaURLs")
            {
                string homologacao = null;
                plugin.RetornaURLs(ref resposta, ref homologacao);
                // The result is the producao URL, a line break, then the homologacao URL.
                resposta = resposta + Environment.NewLine + homologacao;
            }
            else if (operacao == "BeltaroEnviarLoteRpsSincrono")
            {
                plugin.BeltaroEnviarLoteRpsSincrono((nfsetipos.BeltaroEnviarLoteRpsEnvio)Le(args[2], typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio)), url, certificado, 1, 0, ref resposta);
            }
            else if (operacao == "BeltaroEnviarLoteRps")
            {
                plugin.BeltaroEnviarLoteRps((nfsetipos.BeltaroEnviarLoteRpsEnvio)Le(args[2], typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio)), url, certificado, ref resposta);
            }
            else if (operacao == "BeltaroConsultarLoteRps")
            {
                plugin.BeltaroConsultarLoteRps((nfsetipos.BeltaroConsultarLoteRpsEnvio)Le(args[2], typeof(nfsetipos.BeltaroConsultarLoteRpsEnvio)), url, certificado, ref resposta);
            }
            else if (operacao == "BeltaroConsultarNfsePorRps")
            {
                plugin.BeltaroConsultarNfsePorRps((nfsetipos.BeltaroConsultarNfseRpsEnvio)Le(args[2], typeof(nfsetipos.BeltaroConsultarNfseRpsEnvio)), url, certificado, ref resposta);
            }
            else if (operacao == "BeltaroCancelarNfse")
            {
                plugin.BeltaroCancelarNfse((nfsetipos.BeltaroCancelarNfseEnvio)Le(args[2], typeof(nfsetipos.BeltaroCancelarNfseEnvio)), url, certificado, ref resposta);
            }
            else if (operacao == "BeltaroConsultarNfse")
            {
                plugin.BeltaroConsultarNfse((nfsetipos.BeltaroConsultarNfseEnvio)Le(args[2], typeof(nfsetipos.BeltaroConsultarNfseEnvio)), url, certificado, ref resposta);
            }
            else
            {
                Console.Error.WriteLine("operação desconhecida: " + operacao);
                return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// By default XmlSerializer wants the root element to be named after the type, such as
        /// BeltaroEnviarLoteRpsEnvio. Any other root throws InvalidOperationException.
        /// </summary>
        private static object Le(string arquivo, Type tipo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return new XmlSerializer(tipo).Deserialize(leitor);
            }
        }
    }
}

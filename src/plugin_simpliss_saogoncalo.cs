/*
 * Converts the program's nfsetipos requests into the schema types of the nfse_simpliss_saogoncalo
 * namespace, sends them to a SOAP NFS-e web service, and turns the replies back into nfsetipos
 * XML. Each Beltaro operation follows the same path: a Converte method builds the schema object,
 * Serializa writes it in the data namespace, and Transmite wraps it in a SOAP envelope with the
 * fixed header and posts it with the client certificate. LeRetorno then extracts the city's
 * document and deserializes it. When the reply lacks its key field, montaMensagemRetorno turns the
 * raw city document into message entries. Otherwise the result is mapped back with ConverteNfse or
 * ConverteListaMensagemRetornoLote, or built as a string. The only instance state is the protocolo
 * field, written by BeltaroEnviarLoteRps.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfse_simpliss_saogoncalo;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security;


namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao. The operations give their result through a ref resposta
    /// string holding an XML fragment rather than a return value. Transport and parse errors are
    /// not caught anywhere in this class, so they propagate to whoever calls an operation.
    /// </summary>
    public class plugin_simpliss_saogoncalo : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value that Versao hands back to the host; it is separate from VERSAO, which is only
        /// written to the log.
        /// </summary>
        private const string VERSAONOVA = "2";
        /// <summary>
        /// Tag written to the log at the start of every implemented operation, so a log line shows
        /// which build of the plugin handled the call.
        /// </summary>
        private const string VERSAO = "v2 04/11/2020";
        /// <summary>
        /// Header that Transmite writes into nfseCabecMsg.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.03\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Namespace of the SOAP operation elements and base of the SOAPAction header, to which
        /// Transmite appends "/INfseService/" and the operation name.
        /// </summary>
        private const string NAMESPACE = "http://nfse.abrasf.org.br";
        /// <summary>
        /// Default namespace given to XmlSerializer both when requests are written (Serializa) and
        /// when the city's reply is read back (LeRetorno); the two must match the schema types or
        /// deserialization yields empty objects.
        /// </summary>
        private const string NAMESPACE_DADOS = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Holds the protocol from the most recent successful lot send on this instance; it is
        /// written only in BeltaroEnviarLoteRps and keeps its value across later calls.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Reports the plugin version through the ref parameter; the incoming value is ignored and
        /// replaced with VERSAONOVA.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = plugin_simpliss_saogoncalo.VERSAONOVA;
            return;
        }

        /// <summary>
        /// Supplies the production and homologation endpoints through the ref parameters. The
        /// operations below post to whatever url they are given, so these strings matter only if
        /// the caller passes one of them on.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://wssaogoncalo.simplissweb.com.br/nfseservice.svc?wsdl";
            homologacao = "https://wshomologacaoabrasf1.simplissweb.com.br/nfseservice.svc?wsdl";
        }

        /// <summary>
        /// TLS server-certificate callback installed by Transmite for https URLs. It logs the
        /// server certificate's name and accepts the connection only when SslPolicyErrors is None,
        /// so any chain, name or availability error makes the request fail with an exception.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // GetName is called on the certificate before any check, so the log line appears for
            // every handshake, accepted or not.
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #region BELTARO

        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            return;
        }

        /// <summary>
        /// Sends a lot of RPS (RecepcionarLoteRps). The reply holds the lot number, the receipt
        /// date and the protocol, or the city's messages when no protocol came back.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // The version tag in the log helps match a failure in the log to this plugin's
            // behavior.
            nfsecomum.Log.WriteLine("plugin_simpliss_saogoncalo BeltaroEnviarLoteRps " + VERSAO);
            // The lot is converted first, which gives it its prefixed Ids and normalized service
            // codes. It is then serialized with NAMESPACE_DADOS as the default namespace, because
            // Transmite embeds this text as-is inside the CDATA of nfseDadosMsg.
            string xml = Serializa(ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio), NAMESPACE_DADOS);
            // Filled by LeRetorno with the city's raw reply document; it is needed below because
            // montaMensagemRetorno reads the messages from the raw XML, not from the deserialized
            // object.
            string respPrefeitura = null;
            // The cast matches the type passed to LeRetorno; a SOAP fault, an HTTP error or a
            // reply without outputXML raises an exception here rather than producing a message
            // reply.
            EnviarLoteRpsResposta retorno = (EnviarLoteRpsResposta)LeRetorno(Transmite(url, certificado, "RecepcionarLoteRps", xml), typeof(EnviarLoteRpsResposta), ref respPrefeitura);
            // A missing Protocolo is taken as a rejection of the lot; the caller then gets the
            // city's messages wrapped in ListaMensagemRetorno instead of a receipt.
            if (retorno.Protocolo == null)
            {
                resposta = "<ListaMensagemRetorno>" + montaMensagemRetorno(respPrefeitura) + "</ListaMensagemRetorno>";
                return;
            }
            // Stored on the instance before the reply is built, so the field keeps the last
            // accepted protocol even after later failed sends.
            protocolo = retorno.Protocolo;
            // The reply is assembled by concatenation, not serialization. DataRecebimento is
            // formatted with "yyyy-MM-ddTHH:mm:ss", which drops any fractions and time-zone offset
            // the city sent.
            resposta = "<EnviarLoteRpsResposta>" +
                "<NumeroLote>" + retorno.NumeroLote + "</NumeroLote>" +
                "<DataRecebimento>" + retorno.DataRecebimento.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                "<Protocolo>" + protocolo + "</Protocolo>" +
                "</EnviarLoteRpsResposta>";
        }

        /// <summary>
        /// Cancels an NFS-e (CancelarNfse). When the city confirms, the reply is built by
        /// MontaRetCancelamento; otherwise it holds the city's messages.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_simpliss_saogoncalo BeltaroCancelarNfse " + VERSAO);
            // ConverteCancelarNfseEnvio strips the first four characters of the NFS-e number, so
            // the number in the request must carry that prefix.
            string xml = Serializa(ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio), NAMESPACE_DADOS);
            string respPrefeitura = null;
            // Same request/reply path as the lot send, with CancelarNfse as both the SOAP
            // operation and the reply type.
            CancelarNfseResposta retorno = (CancelarNfseResposta)LeRetorno(Transmite(url, certificado, "CancelarNfse", xml), typeof(CancelarNfseResposta), ref respPrefeitura);
            // Without a RetCancelamento element in the city's reply, the cancellation counts as
            // refused and only the city's messages are returned.
            if (retorno.RetCancelamento == null)
            {
                resposta = "<ListaMensagemRetorno>" + montaMensagemRetorno(respPrefeitura) + "</ListaMensagemRetorno>";
                return;
            }
            // The confirmation returned to the caller is rebuilt from the original request by
            // MontaRetCancelamento, not copied from the city's RetCancelamento.
            resposta = MontaRetCancelamento(respPrefeitura, envio);
        }

        #endregion

        #region Consulta NFSe

        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_simpliss_saogoncalo BeltaroConsultarNfse " + VERSAO);
            // The range query is not offered by this plugin; the reply is whatever
            // nfsecomum.Rotinas.OperacaoNaoImplementada produces for the "ConsultarNfseFaixa"
            // operation name, and no request is sent.
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        /// <summary>
        /// Queries a lot by protocol (ConsultarLoteRps). The reply is the lot's situation with its
        /// NFS-e or its per-RPS errors, or the city's messages when no situation came back.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_simpliss_saogoncalo BeltaroConsultarLoteRps " + VERSAO);
            // The query carries only the provider's identification and the protocol, as built by
            // ConverteConsultarLoteRpsEnvio.
            string xml = Serializa(ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio), NAMESPACE_DADOS);
            string respPrefeitura = null;
            ConsultarLoteRpsResposta retorno = (ConsultarLoteRpsResposta)LeRetorno(Transmite(url, certificado, "ConsultarLoteRps", xml), typeof(ConsultarLoteRpsResposta), ref respPrefeitura);
            // Situacao is a value type, so its presence is judged by the serializer's Specified
            // flag; a reply without a situation is treated as an error reply.
            if (!retorno.SituacaoSpecified)
            {
                resposta = "<ListaMensagemRetorno>" + montaMensagemRetorno(respPrefeitura) + "</ListaMensagemRetorno>";
                return;
            }
            // The reply is rebuilt as the program's own type so the caller receives nfsetipos XML
            // regardless of the city's schema.
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = retorno.Situacao;
            // ListaNfse is present when the lot produced notes; each entry's Nfse and InfNfse must
            // be non-null, because ConverteNfse is given them without a check.
            if (retorno.ListaNfse != null)
            {
                // The destination array has the same length as the city's list, so the index i
                // refers to the same note in both.
                dest.ListaNfse = new nfsetipos.tcCompNfse[retorno.ListaNfse.Length];
                for (int i = 0; i < retorno.ListaNfse.Length; i++)
                {
                    dest.ListaNfse[i] = new nfsetipos.tcCompNfse();
                    dest.ListaNfse[i].Nfse = new nfsetipos.tcNfse();
                    dest.ListaNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    ConverteNfse(retorno.ListaNfse[i].Nfse.InfNfse, dest.ListaNfse[i].Nfse.InfNfse);
                }
            }
            // Per-RPS error messages of the lot are copied only when the city sent the list; an
            // empty list leaves dest.ListaMensagemRetornoLote with no entries.
            if (retorno.ListaMensagemRetornoLote != null)
            {
                dest.ListaMensagemRetornoLote = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote(retorno.ListaMensagemRetornoLote, dest.ListaMensagemRetornoLote);
            }
            // Passing null as the namespace leaves the element names and namespaces to the
            // nfsetipos type's own serialization attributes.
            resposta = Serializa(dest, null);
        }

        /// <summary>
        /// Queries the NFS-e of one RPS (ConsultarNfsePorRps). The reply is that NFS-e, or the
        /// city's messages when none came back.
        /// </summary>
        public void BeltaroConsultarNfsePorRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_simpliss_saogoncalo BeltaroConsultarNfsePorRps " + VERSAO);
            // The query identifies the RPS by number, series and type together with the provider's
            // CPF/CNPJ and municipal registration.
            string xml = Serializa(ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio), NAMESPACE_DADOS);
            string respPrefeitura = null;
            ConsultarNfseRpsResposta retorno = (ConsultarNfseRpsResposta)LeRetorno(Transmite(url, certificado, "ConsultarNfsePorRps", xml), typeof(ConsultarNfseRpsResposta), ref respPrefeitura);
            // No CompNfse means the city found no note for that RPS or rejected the query; either
            // way the reply is the city's messages.
            if (retorno.CompNfse == null)
            {
                resposta = "<ListaMensagemRetorno>" + montaMensagemRetorno(respPrefeitura) + "</ListaMensagemRetorno>";
                return;
            }
            // The nested objects are created here because ConverteNfse fills an existing tcInfNfse
            // and does not allocate the levels above it.
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            dest.CompNfse = new nfsetipos.tcCompNfse();
            dest.CompNfse.Nfse = new nfsetipos.tcNfse();
            dest.CompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
            ConverteNfse(retorno.CompNfse.Nfse.InfNfse, dest.CompNfse.Nfse.InfNfse);
            resposta = Serializa(dest, null);
        }

        #endregion

        #region Conversores

        /// <summary>
        /// Builds the city's lot from the program's lot, one declaration per RPS. The loop runs
        /// QuantidadeRps times and reads orig.LoteRps.ListaRps[j], so the source list must hold at
        /// least that many entries; extra entries beyond the count are not sent. Fields without an
        /// equivalent here, such as Intermediario, are left out.
        /// </summary>
        private EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
            dest.LoteRps = new tcLoteRps();
            // Ids are prefixed so that lot, declaration and RPS Ids stay distinct when built from
            // the same source Id: lot Id "123" becomes "LT123".
            dest.LoteRps.Id = "LT" + orig.LoteRps.Id;
            // The lot version is fixed to match the 2.03 header sent in CABECALHO.
            dest.LoteRps.versao = "2.03";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            // Only Cnpj is mapped by name; any other value of the source enum becomes Cpf.
            dest.LoteRps.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array length comes from the declared quantity, not from the length of the source
            // list.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int j = 0; j < dest.LoteRps.QuantidadeRps; j++)
            {
                dest.LoteRps.ListaRps[j] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico inf_dest = dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;
                dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                tcInfRps inf_rps_dest = dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfRps inf_rps_orig = orig.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico inf_orig = orig.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;

                inf_dest.Servico = new tcDadosServico();
                tcDadosServico servico_dest = inf_dest.Servico;
                nfsetipos.tcDadosServico servico_orig = inf_orig.Servico;

                // The declaration Id uses the RPS's Id with "I", while the RPS itself gets "R"
                // further down; for RPS Id "7" this gives "I7" and "R7".
                inf_dest.Id = "I" + inf_rps_orig.Id;
                inf_dest.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                inf_dest.Rps.IdentificacaoRps.Numero = inf_rps_orig.IdentificacaoRps.Numero;
                inf_dest.Rps.IdentificacaoRps.Serie = inf_rps_orig.IdentificacaoRps.Serie;
                inf_dest.Rps.IdentificacaoRps.Tipo = inf_rps_orig.IdentificacaoRps.Tipo;
                inf_dest.Rps.DataEmissao = inf_rps_orig.DataEmissao;
                // Competencia is not taken from the source; it is set to the RPS issue date, so a
                // note's competence always equals the day it was issued.
                inf_dest.Competencia = inf_rps_orig.DataEmissao;
                inf_rps_dest.Id = "R" + inf_rps_orig.Id;
                // Specified flags are copied next to their values so XmlSerializer emits
                // RegimeEspecialTributacao only when the caller marked it as present.
                inf_dest.RegimeEspecialTributacaoSpecified = inf_orig.RegimeEspecialTributacaoSpecified;
                inf_dest.RegimeEspecialTributacao = inf_orig.RegimeEspecialTributacao;
                inf_dest.OptanteSimplesNacional = inf_orig.OptanteSimplesNacional;
                inf_dest.IncentivoFiscal = inf_orig.IncentivoFiscal;
                inf_dest.Rps.Status = inf_rps_orig.Status;
                // The replaced RPS is copied only when present; otherwise the element is left out
                // of the request.
                if (inf_rps_orig.RpsSubstituido != null)
                {
                    inf_dest.Rps.RpsSubstituido = new tcIdentificacaoRps();
                    inf_dest.Rps.RpsSubstituido.Numero = inf_rps_orig.RpsSubstituido.Numero;
                    inf_dest.Rps.RpsSubstituido.Serie = inf_rps_orig.RpsSubstituido.Serie;
                    inf_dest.Rps.RpsSubstituido.Tipo = inf_rps_orig.RpsSubstituido.Tipo;
                }

                // Each optional amount is copied with its Specified flag, so a zero amount the
                // caller did not flag is not sent at all.
                servico_dest.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico valores_dest = servico_dest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valores_orig = servico_orig.Valores;

                valores_dest.ValorServicos = valores_orig.ValorServicos;
                valores_dest.ValorDeducoes = valores_orig.ValorDeducoes;
                valores_dest.ValorDeducoesSpecified = valores_orig.ValorDeducoesSpecified;
                valores_dest.ValorPis = valores_orig.ValorPis;
                valores_dest.ValorPisSpecified = valores_orig.ValorPisSpecified;
                valores_dest.ValorCofins = valores_orig.ValorCofins;
                valores_dest.ValorCofinsSpecified = valores_orig.ValorCofinsSpecified;
                valores_dest.ValorInss = valores_orig.ValorInss;
                valores_dest.ValorInssSpecified = valores_orig.ValorInssSpecified;
                valores_dest.ValorIr = valores_orig.ValorIr;
                valores_dest.ValorIrSpecified = valores_orig.ValorIrSpecified;
                valores_dest.ValorCsll = valores_orig.ValorCsll;
                valores_dest.ValorCsllSpecified = valores_orig.ValorCsllSpecified;
                servico_dest.IssRetido = servico_orig.IssRetido;
                // Only IssRetido equal to 1 puts ResponsavelRetencao in the request; any other
                // value leaves it unspecified.
                if (servico_dest.IssRetido == 1) // retido pelo tomador
                {
                    servico_dest.ResponsavelRetencaoSpecified = true;
                    servico_dest.ResponsavelRetencao = servico_orig.ResponsavelRetencao;
                    // A withheld ISS with no responsible party set (0) is sent as responsible 1,
                    // so the element never goes out as 0.
                    if (servico_dest.ResponsavelRetencao == 0)
                    {
                        servico_dest.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    servico_dest.ResponsavelRetencaoSpecified = false;
                }
                valores_dest.ValorIss = valores_orig.ValorIss;
                valores_dest.ValorIssSpecified = valores_orig.ValorIssSpecified;
                // Whatever the caller flagged, ValorIssSpecified ends false here, so XmlSerializer
                // leaves ValorIss out of every RPS sent.
                valores_dest.ValorIssSpecified = false;
                valores_dest.OutrasRetencoes = valores_orig.OutrasRetencoes;
                valores_dest.OutrasRetencoesSpecified = valores_orig.OutrasRetencoesSpecified;
                valores_dest.AliquotaSpecified = valores_orig.AliquotaSpecified;
                valores_dest.Aliquota = valores_orig.Aliquota;
                valores_dest.DescontoCondicionado = valores_orig.DescontoCondicionado;
                valores_dest.DescontoCondicionadoSpecified = valores_orig.DescontoCondicionadoSpecified;
                valores_dest.DescontoIncondicionado = valores_orig.DescontoIncondicionado;
                valores_dest.DescontoIncondicionadoSpecified = valores_orig.DescontoIncondicionadoSpecified;
                // Normalizes the service-list code to the schema enum. Codes that are not listed
                // throw (see RetornaItemListaServico).
                servico_dest.ItemListaServico = RetornaItemListaServico(servico_orig.ItemListaServico);
                // The CNAE code is sent only if the caller flagged it.
                servico_dest.CodigoCnaeSpecified = servico_orig.CodigoCnaeSpecified;
                servico_dest.CodigoCnae = servico_orig.CodigoCnae;
                servico_dest.CodigoTributacaoMunicipio = servico_orig.CodigoTributacaoMunicipio;
                servico_dest.Discriminacao = servico_orig.Discriminacao;
                // CodigoMunicipio of the service is always written, even when the source value is
                // its default.
                servico_dest.CodigoMunicipioSpecified = true;
                servico_dest.CodigoMunicipio = servico_orig.CodigoMunicipio;
                servico_dest.ExigibilidadeISS = servico_orig.ExigibilidadeISS;
                // For ExigibilidadeISS 1, 6 or 7 the incidence municipality is set to the
                // service's own municipality; for any other value MunicipioIncidencia is omitted.
                if (servico_dest.ExigibilidadeISS == 1 || servico_dest.ExigibilidadeISS == 6 || servico_dest.ExigibilidadeISS == 7)
                {
                    servico_dest.MunicipioIncidenciaSpecified = true;
                    servico_dest.MunicipioIncidencia = servico_orig.CodigoMunicipio;
                }

                inf_dest.Prestador = new tcIdentificacaoPrestador();
                inf_dest.Prestador.CpfCnpj = new tcCpfCnpj();
                // The provider's CPF/CNPJ of every RPS is taken from the lot header, while its
                // municipal registration comes from each RPS's own Prestador, which must therefore
                // be non-null.
                inf_dest.Prestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                inf_dest.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                inf_dest.Prestador.InscricaoMunicipal = inf_orig.Prestador.InscricaoMunicipal;

                inf_dest.Tomador = new tcDadosTomador();
                tcDadosTomador tomador_dest = inf_dest.Tomador;
                nfsetipos.tcDadosTomador tomador_orig = inf_orig.Tomador;
                // The taker's identification is optional; when it has no CpfCnpj only the
                // municipal registration is sent.
                if (tomador_orig.IdentificacaoTomador != null)
                {
                    tomador_dest.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (tomador_orig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomador_dest.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        tomador_dest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomador_orig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                        tomador_dest.IdentificacaoTomador.CpfCnpj.Item = tomador_orig.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomador_dest.IdentificacaoTomador.InscricaoMunicipal = tomador_orig.IdentificacaoTomador.InscricaoMunicipal;
                }
                tomador_dest.RazaoSocial = tomador_orig.RazaoSocial;
                // The address is copied only when present. Tomador itself is used without a check,
                // so each RPS must carry a Tomador.
                if (tomador_orig.Endereco != null)
                {
                    tomador_dest.Endereco = new tcEndereco();
                    tomador_dest.Endereco.Endereco = tomador_orig.Endereco.Endereco;
                    tomador_dest.Endereco.Numero = tomador_orig.Endereco.Numero;
                    tomador_dest.Endereco.Complemento = tomador_orig.Endereco.Complemento;
                    tomador_dest.Endereco.Bairro = tomador_orig.Endereco.Bairro;
                    tomador_dest.Endereco.CodigoMunicipioSpecified = tomador_orig.Endereco.CodigoMunicipioSpecified;
                    tomador_dest.Endereco.CodigoMunicipio = tomador_orig.Endereco.CodigoMunicipio;
                    // The state is always written. SelecionaUF maps an unknown or lower-case code
                    // case-insensitively and falls back to DF, and it throws on a null Uf.
                    tomador_dest.Endereco.UfSpecified = true;
                    tomador_dest.Endereco.Uf = SelecionaUF(tomador_orig.Endereco.Uf);
                    // The country code is turned into text because the city's schema types it as a
                    // string.
                    tomador_dest.Endereco.CodigoPais = tomador_orig.Endereco.CodigoPais.ToString();
                    tomador_dest.Endereco.Cep = tomador_orig.Endereco.Cep;
                }
                if (tomador_orig.Contato != null)
                {
                    tomador_dest.Contato = new tcContato();
                    tomador_dest.Contato.Telefone = tomador_orig.Contato.Telefone;
                    tomador_dest.Contato.Email = tomador_orig.Contato.Email;
                }

                // No intermediary is ever sent, whatever the source RPS holds.
                inf_dest.Intermediario = null;
            }
            return dest;
        }

        /// <summary>
        /// Builds the lot query from the provider's identification and the protocol returned by an
        /// earlier send; the protocol is copied unchanged.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Builds the by-RPS query; number, series and type are copied as they are, so they must
        /// match what was sent in the lot.
        /// </summary>
        public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Builds a range query. Long note numbers are cut down to the city's numbering before
        /// sending, and the page number is passed through.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            ConsultarNfseFaixaEnvio dest = new ConsultarNfseFaixaEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            string numeroNfseInicial = orig.Faixa.NumeroNfseInicial;
            string numeroNfseFinal = orig.Faixa.NumeroNfseFinal;
            // Both bounds must be longer than 11 characters, after trimming, for the cut to
            // happen; if only one is long, neither is changed.
            if (numeroNfseInicial.Trim().Length > 11 && numeroNfseFinal.Trim().Length > 11)
            {
                // The first four characters are dropped and the rest is parsed as Int64 to remove
                // leading zeros: "000100000000042" gives "00000000042" and then "42". Non-digit
                // characters make Int64.Parse throw.
                numeroNfseInicial = Int64.Parse(numeroNfseInicial.Substring(4)).ToString();
                numeroNfseFinal = Int64.Parse(numeroNfseFinal.Substring(4)).ToString();
            }
            dest.Faixa.NumeroNfseInicial = numeroNfseInicial.ToString();
            dest.Faixa.NumeroNfseFinal = numeroNfseFinal.ToString();
            dest.Pagina = orig.Pagina;
            return dest;
        }

        /// <summary>
        /// Maps a cancellation request.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            // Builds the cancellation request. The Id, identification, municipality and
            // cancellation code are copied, and only the note number is reshaped.
            CancelarNfseEnvio dest = new CancelarNfseEnvio();
            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The first four characters of the number are removed, so "000100000042" is sent as
            // "00000042"; a number shorter than four characters throws
            // ArgumentOutOfRangeException.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(4);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // The cancellation code is sent only when the caller flagged it as specified.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = orig.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            return dest;
        }

        #endregion

        /// <summary>
        /// Copies the lot's per-RPS messages into the program's type, keeping their order.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            // With no messages the destination array is left unassigned rather than set to an
            // empty array.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
            {
                return;
            }
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                // Each message must carry IdentificacaoRps, because it is read without a null
                // check.
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Fills an existing program-side tcInfNfse from the city's note. The city's enums become
        /// strings or shorts, and the fields with no equivalent here are cleared.
        /// </summary>
        private void ConverteNfse(tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // OutrasInformacoes is never passed back, whatever the city sent.
            nfseDest.OutrasInformacoes = null;
            // Only base, rate, ISS and net value are copied from the note totals; when ValoresNfse
            // is absent the destination keeps its default.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            // PrestadorServico is dereferenced without a check, so the city's note must include
            // it; only its address is copied, as EnderecoPrestadorServico.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // Uf comes back as the enum's name, such as "RJ", which is the text form the
                // program uses.
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
                // Convert.ToInt16 throws if the country code is not numeric or does not fit in a
                // short.
                nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt16(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }

            // The declaration is rebuilt only when present, so a note without one comes back with
            // only its header data and totals.
            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
                nfsetipos.tcInfDeclaracaoPrestacaoServico inf_dest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico inf_orig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                inf_dest.Rps = new nfsetipos.tcInfRps();
                inf_dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                inf_dest.Rps.IdentificacaoRps.Numero = inf_orig.Rps.IdentificacaoRps.Numero;
                inf_dest.Rps.IdentificacaoRps.Serie = inf_orig.Rps.IdentificacaoRps.Serie;
                inf_dest.Rps.IdentificacaoRps.Tipo = inf_orig.Rps.IdentificacaoRps.Tipo;
                inf_dest.Rps.DataEmissao = inf_orig.Rps.DataEmissao;
                // The RPS status is always reported as 1, not copied from the city's reply.
                inf_dest.Rps.Status = 1;
                if (inf_orig.Rps.RpsSubstituido != null)
                {
                    inf_dest.Rps.RpsSubstituido = new nfsetipos.tcIdentificacaoRps();
                    inf_dest.Rps.RpsSubstituido.Numero = inf_orig.Rps.RpsSubstituido.Numero;
                    inf_dest.Rps.RpsSubstituido.Serie = inf_orig.Rps.RpsSubstituido.Serie;
                    inf_dest.Rps.RpsSubstituido.Tipo = inf_orig.Rps.RpsSubstituido.Tipo;
                }
                inf_dest.Competencia = inf_orig.Competencia;
                if (inf_orig.Servico != null)
                {
                    inf_dest.Servico = new nfsetipos.tcDadosServico();
                    tcDadosServico serv_orig = inf_orig.Servico;
                    nfsetipos.tcDadosServico serv_dest = inf_dest.Servico;
                    if (serv_orig.Valores != null)
                    {
                        inf_dest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                        tcValoresDeclaracaoServico valores_orig = serv_orig.Valores;
                        // This is the same object just assigned to inf_dest.Servico.Valores, since
                        // serv_dest refers to inf_dest.Servico.
                        nfsetipos.tcValoresDeclaracaoServico valores_dest = serv_dest.Valores;
                        valores_dest.ValorServicos = valores_orig.ValorServicos;
                        valores_dest.ValorDeducoesSpecified = valores_orig.ValorDeducoesSpecified;
                        valores_dest.ValorDeducoes = valores_orig.ValorDeducoes;
                        valores_dest.ValorPisSpecified = valores_orig.ValorPisSpecified;
                        valores_dest.ValorPis = valores_orig.ValorPis;
                        valores_dest.ValorCofinsSpecified = valores_orig.ValorCofinsSpecified;
                        valores_dest.ValorCofins = valores_orig.ValorCofins;
                        valores_dest.ValorInssSpecified = valores_orig.ValorInssSpecified;
                        valores_dest.ValorInss = valores_orig.ValorInss;
                        valores_dest.ValorIrSpecified = valores_orig.ValorIrSpecified;
                        valores_dest.ValorIr = valores_orig.ValorIr;
                        valores_dest.ValorCsllSpecified = valores_orig.ValorCsllSpecified;
                        valores_dest.ValorCsll = valores_orig.ValorCsll;
                        valores_dest.OutrasRetencoesSpecified = valores_orig.OutrasRetencoesSpecified;
                        valores_dest.OutrasRetencoes = valores_orig.OutrasRetencoes;
                        valores_dest.ValorIssSpecified = valores_orig.ValorIssSpecified;
                        valores_dest.ValorIss = valores_orig.ValorIss;
                        valores_dest.AliquotaSpecified = valores_orig.AliquotaSpecified;
                        valores_dest.Aliquota = valores_orig.Aliquota;
                        valores_dest.DescontoIncondicionadoSpecified = valores_orig.DescontoIncondicionadoSpecified;
                        valores_dest.DescontoIncondicionado = valores_orig.DescontoIncondicionado;
                        valores_dest.DescontoCondicionadoSpecified = valores_orig.DescontoCondicionadoSpecified;
                        valores_dest.DescontoCondicionado = valores_orig.DescontoCondicionado;
                    }

                    serv_dest.IssRetido = serv_orig.IssRetido;
                    serv_dest.ResponsavelRetencaoSpecified = serv_orig.ResponsavelRetencaoSpecified;
                    serv_dest.ResponsavelRetencao = serv_orig.ResponsavelRetencao;
                    // The service-list enum is returned as the dotted code sent out (Item1401
                    // becomes "14.01").
                    serv_dest.ItemListaServico = serv_orig.ItemListaServico.ToString().Substring(4, 2) + "." + serv_orig.ItemListaServico.ToString().Substring(6, 2);
                    serv_dest.CodigoCnaeSpecified = serv_orig.CodigoCnaeSpecified;
                    serv_dest.CodigoCnae = serv_orig.CodigoCnae;
                    serv_dest.CodigoTributacaoMunicipio = serv_orig.CodigoTributacaoMunicipio;
                    serv_dest.Discriminacao = serv_orig.Discriminacao;
                    serv_dest.CodigoMunicipio = serv_orig.CodigoMunicipio;
                    // CodigoPais of the service is turned to text with the default enum or number
                    // formatting of the city's type.
                    serv_dest.CodigoPais = serv_orig.CodigoPais.ToString();
                    serv_dest.ExigibilidadeISS = serv_orig.ExigibilidadeISS;
                    serv_dest.MunicipioIncidenciaSpecified = serv_orig.MunicipioIncidenciaSpecified;
                    serv_dest.MunicipioIncidencia = serv_orig.MunicipioIncidencia;
                    serv_dest.NumeroProcesso = serv_orig.NumeroProcesso;
                }
                if (inf_orig.Prestador != null)
                {
                    inf_dest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                    inf_dest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The provider is always marked as Cnpj on the way back, whatever choice the
                    // city's reply used.
                    inf_dest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    inf_dest.Prestador.CpfCnpj.Item = inf_orig.Prestador.CpfCnpj.Item;
                    inf_dest.Prestador.InscricaoMunicipal = inf_orig.Prestador.InscricaoMunicipal;
                }
                if (inf_orig.Tomador != null)
                {
                    inf_dest.Tomador = new nfsetipos.tcDadosTomador();
                    // When Tomador is present, its IdentificacaoTomador and CpfCnpj are read
                    // without checks, so the city's reply must include both.
                    inf_dest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    inf_dest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // Only Cpf maps to Cpf here; every other choice becomes Cnpj, the reverse
                    // default of the outgoing conversion.
                    inf_dest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = inf_orig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                    inf_dest.Tomador.IdentificacaoTomador.CpfCnpj.Item = inf_orig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    inf_dest.Tomador.IdentificacaoTomador.InscricaoMunicipal = inf_orig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    inf_dest.Tomador.RazaoSocial = inf_orig.Tomador.RazaoSocial;
                    if (inf_orig.Tomador.Endereco != null)
                    {
                        inf_dest.Tomador.Endereco = new nfsetipos.tcEndereco();
                        inf_dest.Tomador.Endereco.Endereco = inf_orig.Tomador.Endereco.Endereco;
                        inf_dest.Tomador.Endereco.Numero = inf_orig.Tomador.Endereco.Numero;
                        inf_dest.Tomador.Endereco.Complemento = inf_orig.Tomador.Endereco.Complemento;
                        inf_dest.Tomador.Endereco.Bairro = inf_orig.Tomador.Endereco.Bairro;
                        inf_dest.Tomador.Endereco.CodigoMunicipioSpecified = inf_orig.Tomador.Endereco.CodigoMunicipioSpecified;
                        inf_dest.Tomador.Endereco.CodigoMunicipio = inf_orig.Tomador.Endereco.CodigoMunicipio;
                        inf_dest.Tomador.Endereco.Uf = inf_orig.Tomador.Endereco.Uf.ToString();
                        inf_dest.Tomador.Endereco.CodigoPais = Convert.ToInt16(inf_orig.Tomador.Endereco.CodigoPais);
                        inf_dest.Tomador.Endereco.Cep = inf_orig.Tomador.Endereco.Cep.ToString();
                    }
                    if (inf_orig.Tomador.Contato != null)
                    {
                        inf_dest.Tomador.Contato = new nfsetipos.tcContato();
                        inf_dest.Tomador.Contato.Email = inf_orig.Tomador.Contato.Email;
                        inf_dest.Tomador.Contato.Telefone = inf_orig.Tomador.Contato.Telefone;
                    }
                }
                // Intermediary and construction data are never returned, so the caller's copy has
                // neither.
                inf_dest.Intermediario = null;
                inf_dest.ConstrucaoCivil = null;
                inf_dest.RegimeEspecialTributacaoSpecified = inf_orig.RegimeEspecialTributacaoSpecified;
                inf_dest.RegimeEspecialTributacao = inf_orig.RegimeEspecialTributacao;
                inf_dest.OptanteSimplesNacional = inf_orig.OptanteSimplesNacional;
                inf_dest.IncentivoFiscal = inf_orig.IncentivoFiscal;
            }
        }

        #region Transmite

        /// <summary>
        /// Posts one SOAP request and returns the raw response body as a string. The operation name
        /// selects both the Request element and the SOAPAction header, so it must match a service
        /// operation exactly. An HTTP error status makes GetResponse throw WebException, which
        /// reaches the caller unhandled.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            // Header and data are placed inside CDATA sections, so the serialized XML travels as
            // text rather than as child elements of the SOAP body, and its markup needs no
            // escaping.
            string soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"" + NAMESPACE + "\"><soapenv:Header/><soapenv:Body><nfse:" + operacao + "Request><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" +
            xml +
            "]]></nfseDadosMsg></nfse:" + operacao + "Request></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("Soap: " + soap);
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            // The client certificate and the server-certificate check are applied only to https
            // URLs; a plain http URL is posted without either.
            if (url.ToLower().StartsWith("https"))
            {
                httpWebRequest.ClientCertificates.Add(certificado);
                // The callback is set per request, so it does not change validation for other
                // connections in the process.
                httpWebRequest.ServerCertificateValidationCallback = ValidaCertificado;
            }
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "text/xml;charset=UTF-8";
            // For RecepcionarLoteRps the header is NAMESPACE + "/INfseService/RecepcionarLoteRps".
            httpWebRequest.Headers.Add("SOAPAction", plugin_simpliss_saogoncalo.NAMESPACE + "/INfseService/" + operacao);
            // ContentLength must be the UTF-8 byte count, not the string length, because accented
            // characters take more than one byte.
            byte[] bytes = new UTF8Encoding().GetBytes(soap);
            httpWebRequest.ContentLength = bytes.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            // The request stream must be closed before GetResponse, or the request is not
            // completed.
            requestStream.Close();
            WebResponse response = httpWebRequest.GetResponse();
            StreamReader sr = new StreamReader(response.GetResponseStream());
            // The body is read with StreamReader's default encoding detection; the response object
            // itself is not closed here.
            string resposta = sr.ReadToEnd();
            sr.Close();
            return resposta;
        }

        /// <summary>
        /// Serializes a request or a reply without an XML declaration, with ns as the default
        /// namespace of its elements.
        /// </summary>
        private string Serializa(object objeto, string ns)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            StringWriter texto = new StringWriter();
            // OmitXmlDeclaration keeps the text free of an XML declaration, which could not appear
            // in the middle of the CDATA content that Transmite builds.
            XmlWriter writer = XmlWriter.Create(texto, settings);
            new XmlSerializer(objeto.GetType(), ns).Serialize(writer, objeto);
            // Closing the writer flushes it; reading the StringWriter before that could return
            // incomplete XML.
            writer.Close();
            return texto.ToString();
        }

        /// <summary>
        /// Takes the city's reply document out of the outputXML element of the SOAP reply into
        /// respPrefeitura, and reads it as the type given.
        /// </summary>
        private object LeRetorno(string soap, Type tipo, ref string respPrefeitura)
        {
            XmlDocument envelope = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // reply.
            envelope.XmlResolver = null;
            envelope.LoadXml(soap);
            // The first outputXML element in any namespace holds the city's document as text. If
            // none exists the indexer yields null and reading InnerText throws
            // NullReferenceException.
            respPrefeitura = envelope.GetElementsByTagName("outputXML", "*")[0].InnerText;
            // The inner document is read in NAMESPACE_DADOS, so a reply in another namespace
            // deserializes into an object with null fields, which the callers then treat as an
            // error reply.
            return new XmlSerializer(tipo, NAMESPACE_DADOS).Deserialize(new StringReader(respPrefeitura));
        }

        #endregion

        #region enums

        /// <summary>
        /// Converts a service-list code to the schema enum. A code missing its leading zero gets it
        /// back, and four-digit codes without a dot are rewritten to "NN.NN", so "901" becomes
        /// "09.01" and "1401" becomes "14.01". Any other shape, or any code not in the table,
        /// throws ArgumentException. A null item throws.
        /// </summary>
        public tsItemListaServico RetornaItemListaServico(string item)
        {
            // A dot in position 1 or a three-digit code without a dot gets a leading zero: "9.01"
            // becomes "09.01" and "901" becomes "0901".
            if (item.IndexOf('.') == 1 || (!item.Contains(".") && item.Length == 3))
            {
                item = "0" + item;
            }
            // A four-digit code without a dot gets one after its second digit, so "0901" from the
            // step above ends as "09.01".
            if (!item.Contains(".") && item.Length == 4)
            {
                item = item.Substring(0, 2) + "." + item.Substring(item.Length - 2, 2);
            }
            // Matching is exact and case-sensitive on the normalized string; codes not in the
            // table, such as "03.01", "07.14", "07.15", "13.01" and "17.07", reach the default
            // branch.
            switch (item)
            {
                case ("01.01"):
                    return tsItemListaServico.Item0101;
                case ("01.02"):
                    return tsItemListaServico.Item0102;
                case ("01.03"):
                    return tsItemListaServico.Item0103;
                case ("01.04"):
                    return tsItemListaServico.Item0104;
                case ("01.05"):
                    return tsItemListaServico.Item0105;
                case ("01.06"):
                    return tsItemListaServico.Item0106;
                case ("01.07"):
                    return tsItemListaServico.Item0107;
                case ("01.08"):
                    return tsItemListaServico.Item0108;
                case ("02.01"):
                    return tsItemListaServico.Item0201;
                case ("03.02"):
                    return tsItemListaServico.Item0302;
                case ("03.03"):
                    return tsItemListaServico.Item0303;
                case ("03.04"):
                    return tsItemListaServico.Item0304;
                case ("03.05"):
                    return tsItemListaServico.Item0305;
                case ("04.01"):
                    return tsItemListaServico.Item0401;
                case ("04.02"):
                    return tsItemListaServico.Item0402;
                case ("04.03"):
                    return tsItemListaServico.Item0403;
                case ("04.04"):
                    return tsItemListaServico.Item0404;
                case ("04.05"):
                    return tsItemListaServico.Item0405;
                case ("04.06"):
                    return tsItemListaServico.Item0406;
                case ("04.07"):
                    return tsItemListaServico.Item0407;
                case ("04.08"):
                    return tsItemListaServico.Item0408;
                case ("04.09"):
                    return tsItemListaServico.Item0409;
                case ("04.10"):
                    return tsItemListaServico.Item0410;
                case ("04.11"):
                    return tsItemListaServico.Item0411;
                case ("04.12"):
                    return tsItemListaServico.Item0412;
                case ("04.13"):
                    return tsItemListaServico.Item0413;
                case ("04.14"):
                    return tsItemListaServico.Item0414;
                case ("04.15"):
                    return tsItemListaServico.Item0415;
                case ("04.16"):
                    return tsItemListaServico.Item0416;
                case ("04.17"):
                    return tsItemListaServico.Item0417;
                case ("04.18"):
                    return tsItemListaServico.Item0418;
                case ("04.19"):
                    return tsItemListaServico.Item0419;
                case ("04.20"):
                    return tsItemListaServico.Item0420;
                case ("04.21"):
                    return tsItemListaServico.Item0421;
                case ("04.22"):
                    return tsItemListaServico.Item0422;
                case ("04.23"):
                    return tsItemListaServico.Item0423;
                case ("05.01"):
                    return tsItemListaServico.Item0501;
                case ("05.02"):
                    return tsItemListaServico.Item0502;
                case ("05.03"):
                    return tsItemListaServico.Item0503;
                case ("05.04"):
                    return tsItemListaServico.Item0504;
                case ("05.05"):
                    return tsItemListaServico.Item0505;
                case ("05.06"):
                    return tsItemListaServico.Item0506;
                case ("05.07"):
                    return tsItemListaServico.Item0507;
                case ("05.08"):
                    return tsItemListaServico.Item0508;
                case ("05.09"):
                    return tsItemListaServico.Item0509;
                case ("06.01"):
                    return tsItemListaServico.Item0601;
                case ("06.02"):
                    return tsItemListaServico.Item0602;
                case ("06.03"):
                    return tsItemListaServico.Item0603;
                case ("06.04"):
                    return tsItemListaServico.Item0604;
                case ("06.05"):
                    return tsItemListaServico.Item0605;
                case ("07.01"):
                    return tsItemListaServico.Item0701;
                case ("07.02"):
                    return tsItemListaServico.Item0702;
                case ("07.03"):
                    return tsItemListaServico.Item0703;
                case ("07.04"):
                    return tsItemListaServico.Item0704;
                case ("07.05"):
                    return tsItemListaServico.Item0705;
                case ("07.06"):
                    return tsItemListaServico.Item0706;
                case ("07.07"):
                    return tsItemListaServico.Item0707;
                case ("07.08"):
                    return tsItemListaServico.Item0708;
                case ("07.09"):
                    return tsItemListaServico.Item0709;
                case ("07.10"):
                    return tsItemListaServico.Item0710;
                case ("07.11"):
                    return tsItemListaServico.Item0711;
                case ("07.12"):
                    return tsItemListaServico.Item0712;
                case ("07.13"):
                    return tsItemListaServico.Item0713;
                case ("07.16"):
                    return tsItemListaServico.Item0716;
                case ("07.17"):
                    return tsItemListaServico.Item0717;
                case ("07.18"):
                    return tsItemListaServico.Item0718;
                case ("07.19"):
                    return tsItemListaServico.Item0719;
                case ("07.20"):
                    return tsItemListaServico.Item0720;
                case ("07.21"):
                    return tsItemListaServico.Item0721;
                case ("07.22"):
                    return tsItemListaServico.Item0722;
                case ("08.01"):
                    return tsItemListaServico.Item0801;
                case ("08.02"):
                    return tsItemListaServico.Item0802;
                case ("09.01"):
                    return tsItemListaServico.Item0901;
                case ("09.02"):
                    return tsItemListaServico.Item0902;
                case ("09.03"):
                    return tsItemListaServico.Item0903;
                case ("10.01"):
                    return tsItemListaServico.Item1001;
                case ("10.02"):
                    return tsItemListaServico.Item1002;
                case ("10.03"):
                    return tsItemListaServico.Item1003;
                case ("10.04"):
                    return tsItemListaServico.Item1004;
                case ("10.05"):
                    return tsItemListaServico.Item1005;
                case ("10.06"):
                    return tsItemListaServico.Item1006;
                case ("10.07"):
                    return tsItemListaServico.Item1007;
                case ("10.08"):
                    return tsItemListaServico.Item1008;
                case ("10.09"):
                    return tsItemListaServico.Item1009;
                case ("10.10"):
                    return tsItemListaServico.Item1010;
                case ("11.01"):
                    return tsItemListaServico.Item1101;
                case ("11.02"):
                    return tsItemListaServico.Item1102;
                case ("11.03"):
                    return tsItemListaServico.Item1103;
                case ("11.04"):
                    return tsItemListaServico.Item1104;
                case ("12.01"):
                    return tsItemListaServico.Item1201;
                case ("12.02"):
                    return tsItemListaServico.Item1202;
                case ("12.03"):
                    return tsItemListaServico.Item1203;
                case ("12.04"):
                    return tsItemListaServico.Item1204;
                case ("12.05"):
                    return tsItemListaServico.Item1205;
                case ("12.06"):
                    return tsItemListaServico.Item1206;
                case ("12.07"):
                    return tsItemListaServico.Item1207;
                case ("12.08"):
                    return tsItemListaServico.Item1208;
                case ("12.09"):
                    return tsItemListaServico.Item1209;
                case ("12.10"):
                    return tsItemListaServico.Item1210;
                case ("12.11"):
                    return tsItemListaServico.Item1211;
                case ("12.12"):
                    return tsItemListaServico.Item1212;
                case ("12.13"):
                    return tsItemListaServico.Item1213;
                case ("12.14"):
                    return tsItemListaServico.Item1214;
                case ("12.15"):
                    return tsItemListaServico.Item1215;
                case ("12.16"):
                    return tsItemListaServico.Item1216;
                case ("12.17"):
                    return tsItemListaServico.Item1217;
                case ("13.02"):
                    return tsItemListaServico.Item1302;
                case ("13.03"):
                    return tsItemListaServico.Item1303;
                case ("13.04"):
                    return tsItemListaServico.Item1304;
                case ("13.05"):
                    return tsItemListaServico.Item1305;
                case ("14.01"):
                    return tsItemListaServico.Item1401;
                case ("14.02"):
                    return tsItemListaServico.Item1402;
                case ("14.03"):
                    return tsItemListaServico.Item1403;
                case ("14.04"):
                    return tsItemListaServico.Item1404;
                case ("14.05"):
                    return tsItemListaServico.Item1405;
                case ("14.06"):
                    return tsItemListaServico.Item1406;
                case ("14.07"):
                    return tsItemListaServico.Item1407;
                case ("14.08"):
                    return tsItemListaServico.Item1408;
                case ("14.09"):
                    return tsItemListaServico.Item1409;
                case ("14.10"):
                    return tsItemListaServico.Item1410;
                case ("14.11"):
                    return tsItemListaServico.Item1411;
                case ("14.12"):
                    return tsItemListaServico.Item1412;
                case ("14.13"):
                    return tsItemListaServico.Item1413;
                case ("15.01"):
                    return tsItemListaServico.Item1501;
                case ("15.02"):
                    return tsItemListaServico.Item1502;
                case ("15.03"):
                    return tsItemListaServico.Item1503;
                case ("15.04"):
                    return tsItemListaServico.Item1504;
                case ("15.05"):
                    return tsItemListaServico.Item1505;
                case ("15.06"):
                    return tsItemListaServico.Item1506;
                case ("15.07"):
                    return tsItemListaServico.Item1507;
                case ("15.08"):
                    return tsItemListaServico.Item1508;
                case ("15.09"):
                    return tsItemListaServico.Item1509;
                case ("15.10"):
                    return tsItemListaServico.Item1510;
                case ("15.11"):
                    return tsItemListaServico.Item1511;
                case ("15.12"):
                    return tsItemListaServico.Item1512;
                case ("15.13"):
                    return tsItemListaServico.Item1513;
                case ("15.14"):
                    return tsItemListaServico.Item1514;
                case ("15.15"):
                    return tsItemListaServico.Item1515;
                case ("15.16"):
                    return tsItemListaServico.Item1516;
                case ("15.17"):
                    return tsItemListaServico.Item1517;
                case ("15.18"):
                    return tsItemListaServico.Item1518;
                case ("16.01"):
                    return tsItemListaServico.Item1601;
                case ("17.01"):
                    return tsItemListaServico.Item1701;
                case ("17.02"):
                    return tsItemListaServico.Item1702;
                case ("17.03"):
                    return tsItemListaServico.Item1703;
                case ("17.04"):
                    return tsItemListaServico.Item1704;
                case ("17.05"):
                    return tsItemListaServico.Item1705;
                case ("17.06"):
                    return tsItemListaServico.Item1706;
                case ("17.08"):
                    return tsItemListaServico.Item1708;
                case ("17.09"):
                    return tsItemListaServico.Item1709;
                case ("17.10"):
                    return tsItemListaServico.Item1710;
                case ("17.11"):
                    return tsItemListaServico.Item1711;
                case ("17.12"):
                    return tsItemListaServico.Item1712;
                case ("17.13"):
                    return tsItemListaServico.Item1713;
                case ("17.14"):
                    return tsItemListaServico.Item1714;
                case ("17.15"):
                    return tsItemListaServico.Item1715;
                case ("17.16"):
                    return tsItemListaServico.Item1716;
                case ("17.17"):
                    return tsItemListaServico.Item1717;
                case ("17.18"):
                    return tsItemListaServico.Item1718;
                case ("17.19"):
                    return tsItemListaServico.Item1719;
                case ("17.20"):
                    return tsItemListaServico.Item1720;
                case ("17.21"):
                    return tsItemListaServico.Item1721;
                case ("17.22"):
                    return tsItemListaServico.Item1722;
                case ("17.23"):
                    return tsItemListaServico.Item1723;
                case ("17.24"):
                    return tsItemListaServico.Item1724;
                case ("18.01"):
                    return tsItemListaServico.Item1801;
                case ("19.01"):
                    return tsItemListaServico.Item1901;
                case ("20.01"):
                    return tsItemListaServico.Item2001;
                case ("20.02"):
                    return tsItemListaServico.Item2002;
                case ("20.03"):
                    return tsItemListaServico.Item2003;
                case ("21.01"):
                    return tsItemListaServico.Item2101;
                case ("22.01"):
                    return tsItemListaServico.Item2201;
                case ("23.01"):
                    return tsItemListaServico.Item2301;
                case ("24.01"):
                    return tsItemListaServico.Item2401;
                case ("25.01"):
                    return tsItemListaServico.Item2501;
                case ("25.02"):
                    return tsItemListaServico.Item2502;
                case ("25.03"):
                    return tsItemListaServico.Item2503;
                case ("25.04"):
                    return tsItemListaServico.Item2504;
                case ("26.01"):
                    return tsItemListaServico.Item2601;
                case ("27.01"):
                    return tsItemListaServico.Item2701;
                case ("28.01"):
                    return tsItemListaServico.Item2801;
                case ("29.01"):
                    return tsItemListaServico.Item2901;
                case ("30.01"):
                    return tsItemListaServico.Item3001;
                case ("31.01"):
                    return tsItemListaServico.Item3101;
                case ("32.01"):
                    return tsItemListaServico.Item3201;
                case ("33.01"):
                    return tsItemListaServico.Item3301;
                case ("34.01"):
                    return tsItemListaServico.Item3401;
                case ("35.01"):
                    return tsItemListaServico.Item3501;
                case ("36.01"):
                    return tsItemListaServico.Item3601;
                case ("37.01"):
                    return tsItemListaServico.Item3701;
                case ("38.01"):
                    return tsItemListaServico.Item3801;
                case ("39.01"):
                    return tsItemListaServico.Item3901;
                case ("40.01"):
                    return tsItemListaServico.Item4001;
                default:
                    // The message carries the normalized code, so "1450" is reported as "14.50"
                    // and not as the caller's original text.
                    throw new ArgumentException("Item da lista de serviço inválido: " + item);
            }
        }

        /// <summary>
        /// Maps a two-letter state code to the schema enum. The comparison upper-cases the input
        /// first, so "rj" and "RJ" both give RJ; a null input throws NullReferenceException.
        /// </summary>
        public tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC"))
            {
                return tsUf.AC;
            }
            else if (estado.ToUpper().Equals("AL"))
            {
                return tsUf.AL;
            }
            else if (estado.ToUpper().Equals("AM"))
            {
                return tsUf.AM;
            }
            else if (estado.ToUpper().Equals("AP"))
            {
                return tsUf.AP;
            }
            else if (estado.ToUpper().Equals("BA"))
            {
                return tsUf.BA;
            }
            else if (estado.ToUpper().Equals("CE"))
            {
                return tsUf.CE;
            }
            else if (estado.ToUpper().Equals("DF"))
            {
                return tsUf.DF;
            }
            else if (estado.ToUpper().Equals("ES"))
            {
                return tsUf.ES;
            }
            else if (estado.ToUpper().Equals("GO"))
            {
                return tsUf.GO;
            }
            else if (estado.ToUpper().Equals("MA"))
            {
                return tsUf.MA;
            }
            else if (estado.ToUpper().Equals("MG"))
            {
                return tsUf.MG;
            }
            else if (estado.ToUpper().Equals("MS"))
            {
                return tsUf.MS;
            }
            else if (estado.ToUpper().Equals("MT"))
            {
                return tsUf.MT;
            }
            else if (estado.ToUpper().Equals("PA"))
            {
                return tsUf.PA;
            }
            else if (estado.ToUpper().Equals("PB"))
            {
                return tsUf.PB;
            }
            else if (estado.ToUpper().Equals("PE"))
            {
                return tsUf.PE;
            }
            else if (estado.ToUpper().Equals("PI"))
            {
                return tsUf.PI;
            }
            else if (estado.ToUpper().Equals("PR"))
            {
                return tsUf.PR;
            }
            else if (estado.ToUpper().Equals("RJ"))
            {
                return tsUf.RJ;
            }
            else if (estado.ToUpper().Equals("RN"))
            {
                return tsUf.RN;
            }
            else if (estado.ToUpper().Equals("RO"))
            {
                return tsUf.RO;
            }
            else if (estado.ToUpper().Equals("RR"))
            {
                return tsUf.RR;
            }
            else if (estado.ToUpper().Equals("RS"))
            {
                return tsUf.RS;
            }
            else if (estado.ToUpper().Equals("SC"))
            {
                return tsUf.SC;
            }
            else if (estado.ToUpper().Equals("SE"))
            {
                return tsUf.SE;
            }
            else if (estado.ToUpper().Equals("SP"))
            {
                return tsUf.SP;
            }
            else if (estado.ToUpper().Equals("TO"))
            {
                return tsUf.TO;
            }
            // Any value outside the 27 listed codes, including one with spaces around it such as "
            // RJ", is sent as DF.
            return tsUf.DF;
        }

        #endregion enums
        #region LOTE XRETORNO

        /// <summary>
        /// Builds a cancellation confirmation in the program's RetCancelamento format from the
        /// request's own fields and the local clock. It is called only after the city's reply
        /// contained RetCancelamento.
        /// </summary>
        private string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            // The number comes from Funcoes.FunGenericas.retornaNumeroNfse applied to the number
            // as the caller sent it, not to the shortened number that went to the city.
            string numeroNfse = Funcoes.FunGenericas.retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            // The request's CpfCnpj item is placed under a Cnpj element below, whichever choice
            // the request used.
            string cnpjprestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // DataHora is the local time at which the reply is built, formatted without fractions
            // or time-zone offset.
            string momentoCancelamento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // The text is concatenated without escaping, and the confirmation always states
            // version "2.01" and cancellation code 2, whatever code the request carried.
            return "<RetCancelamento>" +
                "<NfseCancelamento versao=\"2.01\">" +
                "<Confirmacao>" +
                "<Pedido>" +
                "<InfPedidoCancelamento>" +
                "<IdentificacaoNfse>" +
                "<Numero>" + numeroNfse + "</Numero>" +
                "<CpfCnpj>" +
                "<Cnpj>" + cnpjprestador + "</Cnpj>" +
                "</CpfCnpj>" +
                "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal>" +
                "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>" +
                "</IdentificacaoNfse>" +
                "<CodigoCancelamento>2</CodigoCancelamento>" +
                "</InfPedidoCancelamento>" +
                "</Pedido>" +
                "<DataHora>" + momentoCancelamento + "</DataHora>" +
                "</Confirmacao>" +
                "</NfseCancelamento>" +
                "</RetCancelamento>";
        }

        /// <summary>
        /// Turns the city's raw reply into a sequence of MensagemRetorno elements, without a
        /// wrapper; callers wrap the result in ListaMensagemRetorno.
        /// </summary>
        private string montaMensagemRetorno(string resposta)
        {
            XmlDocument documento = new XmlDocument();
            // The reply is parsed without resolving external references, as in LeRetorno.
            documento.XmlResolver = null;
            documento.LoadXml(resposta);
            // Resultado elements in any namespace are read first; when at least one exists,
            // MensagemRetorno elements are not read at all.
            XmlNodeList mensagens = documento.GetElementsByTagName("Resultado", "*");
            if (mensagens == null || mensagens.Count == 0)
            {
                mensagens = documento.GetElementsByTagName("MensagemRetorno", "*");
            }
            string mensagemRetorno = "";
            foreach (XmlNode node in mensagens)
            {
                // Fields are read by position, not by name: the first child is the code, the
                // second is the message and the third is the correction. A missing child yields an
                // empty string. The texts are escaped again as they are concatenated.
                string codigo = node.ChildNodes.Item(0) != null ? node.ChildNodes.Item(0).InnerText : "";
                string mensagem = node.ChildNodes.Item(1) != null ? node.ChildNodes.Item(1).InnerText : "";
                string correcao = node.ChildNodes.Item(2) != null ? node.ChildNodes.Item(2).InnerText : "";
                // A blank correction gets a fixed instruction text, so Correcao is never empty in
                // the output.
                if (correcao.Equals(""))
                    correcao = "Verificar mensagem de erro e realizar a correção";
                // A blank message takes the correction's text, possibly the fixed instruction set
                // just above, so Mensagem is never empty either.
                if (mensagem.Equals(""))
                    mensagem = correcao;

                mensagemRetorno = mensagemRetorno +
                "<MensagemRetorno>" +
                "<Codigo>" + SecurityElement.Escape(codigo) + "</Codigo>" +
                "<Mensagem>" + SecurityElement.Escape(mensagem) + "</Mensagem>" +
                "<Correcao>" + SecurityElement.Escape(correcao) + "</Correcao>" +
                "</MensagemRetorno>";
            }

            // When no element matched, a single fixed entry with code 99 is returned, so callers
            // never wrap an empty list.
            if (mensagemRetorno.Equals(""))
            {
                mensagemRetorno = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
            }
            return mensagemRetorno;
        }
        #endregion
    }
}

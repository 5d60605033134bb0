/*
 * Runs the São Gonçalo plugin's send, lot query, query by RPS and cancel operations end to end
 * against an in-process Prefeitura server listening on a free loopback port. xUnit builds a new
 * instance for each test, so the constructor starts a fresh server and Dispose closes it, and
 * protocols and NFS-e numbers start again from 1 in every test. Each helper builds a request from
 * the example lot and calls the plugin through the interface. It returns the string the plugin
 * writes into its ref parameter, which the tests read with XmlDocument or XmlSerializer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace tests
{
    public class OperacoesTests : IDisposable
    {
        private nfsecomum.IPluginSolucao plugin = new plugins.plugin_simpliss_saogoncalo();
        private prefeitura.Prefeitura prefeitura;
        private string url;

        public OperacoesTests()
        {
            // Binding to port 0 lets the system pick a free port. The port is read and then
            // released, so the stub's HttpListener can claim the same number, since both cannot
            // hold it at once.
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();
            prefeitura = new prefeitura.Prefeitura(url);
        }

        /// <summary>
        /// Closing the listener makes the stub's pending GetContext throw, which ends its
        /// background serving thread.
        /// </summary>
        public void Dispose()
        {
            prefeitura.Para();
        }

        /// <summary>
        /// The text's root element must match the XML root of the given generated type, or
        /// Deserialize throws, so each call names the response type the test expects.
        /// </summary>
        private static object Le(string texto, Type tipo)
        {
            return new XmlSerializer(tipo).Deserialize(new StringReader(texto));
        }

        private static XmlDocument Documento(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            return doc;
        }

        private static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote()
        {
            // The path climbs four directories from the test binary folder to reach
            // example/lote.xml. Every call rereads the file, so a test can change its copy without
            // touching another test's.
            return (nfsetipos.BeltaroEnviarLoteRpsEnvio)Le(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/lote.xml")), typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio));
        }

        private string Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio lote)
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// A query must name the same provider as the lot: the stub compares the kind and digits of
        /// CpfCnpj and answers E20 when they differ.
        /// </summary>
        private nfsetipos.tcIdentificacaoPrestador Prestador(nfsetipos.BeltaroEnviarLoteRpsEnvio lote)
        {
            nfsetipos.tcIdentificacaoPrestador prestador = new nfsetipos.tcIdentificacaoPrestador();
            prestador.CpfCnpj = lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            prestador.InscricaoMunicipal = lote.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            return prestador;
        }

        private string ConsultaLote(nfsetipos.BeltaroEnviarLoteRpsEnvio lote, string protocolo)
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio.Prestador = Prestador(lote);
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string Cancela(nfsetipos.BeltaroEnviarLoteRpsEnvio lote, string numero)
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = new nfsetipos.BeltaroCancelarNfseEnvio();
            envio.CancelarNfseEnvio = new nfsetipos.CancelarNfseEnvio();
            envio.CancelarNfseEnvio.Pedido = new nfsetipos.tcPedidoCancelamento();
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
            nfsetipos.tcIdentificacaoNfse identificacao = new nfsetipos.tcIdentificacaoNfse();
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = identificacao;
            identificacao.Numero = numero;
            identificacao.CpfCnpj = lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            identificacao.InscricaoMunicipal = lote.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            // This is the same municipality code the stub writes into OrgaoGerador of every NFS-e
            // it issues.
            identificacao.CodigoMunicipio = 3304904;
            string resposta = null;
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviaLoteEDevolveOProtocolo()
        {
            XmlDocument resposta = Documento(Envia(Lote()));
            // The root is EnviarLoteRpsResposta rather than the SOAP envelope, so the plugin
            // returns the document the stub carries escaped inside outputXML.
            Assert.Equal("EnviarLoteRpsResposta", resposta.DocumentElement.Name);
            Assert.Equal("1", resposta.SelectSingleNode("/EnviarLoteRpsResposta/NumeroLote").InnerText);
            // The protocol is 1 because the fresh stub counts received lots up from zero and this
            // is the first one.
            Assert.Equal("1", resposta.SelectSingleNode("/EnviarLoteRpsResposta/Protocolo").InnerText);
            Assert.NotEmpty(resposta.SelectSingleNode("/EnviarLoteRpsResposta/DataRecebimento").InnerText);
        }

        [Fact]
        public void ConsultaLoteDevolveSuasDuasNfse()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            Envia(lote);
            nfsetipos.ConsultarLoteRpsResposta resposta = (nfsetipos.ConsultarLoteRpsResposta)Le(ConsultaLote(lote, "1"), typeof(nfsetipos.ConsultarLoteRpsResposta));
            // The stub stores situation 4 when no RPS had an error, and it has already issued
            // every NFS-e by the time the lot is received.
            Assert.Equal(4, resposta.Situacao);
            Assert.Equal(2, resposta.ListaNfse.Length);
            // The stub numbers NFS-e from 1 in RPS order, so the first RPS gets NFS-e 1 and the
            // second gets NFS-e 2.
            Assert.Equal("1", resposta.ListaNfse[0].Nfse.InfNfse.Numero);
            Assert.Equal("2", resposta.ListaNfse[1].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            // The stub derives ValorLiquidoNfse as ValorServicos minus PIS, COFINS, INSS, IR, CSLL
            // and other retentions, minus the ISS when IssRetido is 1, and minus both discounts.
            Assert.Equal(950.00m, resposta.ListaNfse[0].Nfse.InfNfse.ValoresNfse.ValorLiquidoNfse);
        }

        [Fact]
        public void RegrasDoEnvioVoltamNaDeclaracao()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            // The stub copies each RPS declaration verbatim into DeclaracaoPrestacaoServico, so
            // anything in the returned declarations that differs from this lot was changed by the
            // plugin before sending.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = "99888777000166";
            Envia(lote);
            nfsetipos.ConsultarLoteRpsResposta resposta = (nfsetipos.ConsultarLoteRpsResposta)Le(ConsultaLote(lote, "1"), typeof(nfsetipos.ConsultarLoteRpsResposta));
            nfsetipos.tcInfDeclaracaoPrestacaoServico retido = resposta.ListaNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfsetipos.tcInfDeclaracaoPrestacaoServico naoRetido = resposta.ListaNfse[1].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // The first declaration (retido) comes back with ResponsavelRetencao 1 and
            // MunicipioIncidencia 3304904 but without ValorIss, while the second (naoRetido) has
            // neither field.
            Assert.Equal(1, retido.Servico.ResponsavelRetencao);
            Assert.False(naoRetido.Servico.ResponsavelRetencaoSpecified);
            Assert.False(retido.Servico.Valores.ValorIssSpecified);
            Assert.True(retido.Servico.MunicipioIncidenciaSpecified);
            Assert.Equal(3304904, retido.Servico.MunicipioIncidencia);
            Assert.False(naoRetido.Servico.MunicipioIncidenciaSpecified);
            // The CNPJ set above is not the one that comes back, so the provider inside the
            // declaration is replaced during conversion.
            Assert.Equal("11222333000181", retido.Prestador.CpfCnpj.Item);
            // Item codes return in the dotted form after the round trip through the plugin and the
            // stub.
            Assert.Equal("14.01", retido.Servico.ItemListaServico);
            Assert.Equal("17.06", naoRetido.Servico.ItemListaServico);
            Assert.Equal(nfsetipos.ItemChoiceType.Cpf, retido.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
        }

        [Fact]
        public void ConsultaNfsePorRpsDevolveSuaNfse()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            Envia(lote);
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = new nfsetipos.BeltaroConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio.Prestador = Prestador(lote);
            // The stub finds the NFS-e by the provider key together with the RPS Numero, Serie and
            // Tipo. The lot's second RPS was issued second, so the expected number is 2.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
            string texto = null;
            plugin.BeltaroConsultarNfsePorRps(envio, url, null, ref texto);

            nfsetipos.ConsultarNfseRpsResposta resposta = (nfsetipos.ConsultarNfseRpsResposta)Le(texto, typeof(nfsetipos.ConsultarNfseRpsResposta));
            Assert.Equal("2", resposta.CompNfse.Nfse.InfNfse.Numero);
            Assert.Equal("Consultoria em gestão", resposta.CompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao);
        }

        [Fact]
        public void CancelaNfseEConfirma()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            Envia(lote);
            // Cancellation drops the first four characters of the number (see PluginTests), so the
            // stub receives 00000001. It parses that as 1 and cancels the first NFS-e of this lot.
            XmlDocument resposta = Documento(Cancela(lote, "202600000001"));
            Assert.Equal("RetCancelamento", resposta.DocumentElement.Name);
            // The expected number is the full twelve-character one passed to Cancela, not the
            // shortened form that went to the stub.
            Assert.Equal("202600000001", resposta.SelectSingleNode("//IdentificacaoNfse/Numero").InnerText);
            Assert.NotEmpty(resposta.SelectSingleNode("//Confirmacao/DataHora").InnerText);
        }

        [Fact]
        public void CancelamentoDePrestadorComCpf()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            // With a CPF provider the stub keys the lot's NFS-e as Cpf plus the digits. The
            // cancellation copies the same CpfCnpj, so NFS-e 2, requested as 202600000002, is
            // found.
            lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
            lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "98765432100";
            Envia(lote);
            Assert.Equal("RetCancelamento", Documento(Cancela(lote, "202600000002")).DocumentElement.Name);
        }

        [Fact]
        public void SegundoCancelamentoDevolveAMensagemDaPrefeitura()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            Envia(lote);
            // The first call marks NFS-e 1 cancelled. The repeat gets E41 from the stub, which the
            // plugin hands back as the bare ListaMensagemRetorno.
            Cancela(lote, "202600000001");
            XmlDocument resposta = Documento(Cancela(lote, "202600000001"));
            Assert.Equal("ListaMensagemRetorno", resposta.DocumentElement.Name);
            Assert.Equal("E41", resposta.SelectSingleNode("//MensagemRetorno/Codigo").InnerText);
        }

        [Fact]
        public void LoteSemRpsDevolveAMensagemDaPrefeitura()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            // A lone E03 requires the stub to see no Rps elements and a QuantidadeRps of 0. If the
            // two RPS still went out, E04 would appear for the count mismatch, so with
            // QuantidadeRps 0 the plugin sends no RPS.
            lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 0;
            XmlDocument resposta = Documento(Envia(lote));
            Assert.Equal("ListaMensagemRetorno", resposta.DocumentElement.Name);
            Assert.Equal("E03", resposta.SelectSingleNode("//MensagemRetorno/Codigo").InnerText);
            Assert.Single(resposta.GetElementsByTagName("MensagemRetorno"));
        }

        [Fact]
        public void ProtocoloDesconhecidoDevolveAMensagemDaPrefeitura()
        {
            // This fresh server never issued protocol 77, so the stub answers E20.
            XmlDocument resposta = Documento(ConsultaLote(Lote(), "77"));
            Assert.Equal("ListaMensagemRetorno", resposta.DocumentElement.Name);
            Assert.Equal("E20", resposta.SelectSingleNode("//MensagemRetorno/Codigo").InnerText);
            // The correction text contains < and &, which are escaped once in the message and
            // again inside outputXML, so matching it here checks that both layers are decoded.
            Assert.Equal("Confira <Protocolo> & <Prestador>", resposta.SelectSingleNode("//MensagemRetorno/Correcao").InnerText);
        }

        [Fact]
        public void RpsSemValorDeixaOLoteComErro()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote();
            // One RPS with ValorServicos 0 raises E10 and puts the whole lot in situation 3. The
            // stub then issues no NFS-e, not even for the valid first RPS, and tags the message
            // with the failing RPS's identification.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = 0;
            Envia(lote);
            nfsetipos.ConsultarLoteRpsResposta resposta = (nfsetipos.ConsultarLoteRpsResposta)Le(ConsultaLote(lote, "1"), typeof(nfsetipos.ConsultarLoteRpsResposta));
            Assert.Equal(3, resposta.Situacao);
            Assert.Null(resposta.ListaNfse);
            Assert.Single(resposta.ListaMensagemRetornoLote.MensagemRetorno);
            Assert.Equal("2", resposta.ListaMensagemRetornoLote.MensagemRetorno[0].IdentificacaoRps.Numero);
            Assert.Equal("E10", resposta.ListaMensagemRetornoLote.MensagemRetorno[0].Codigo);
        }
    }
}

using System;
using nfse_simpliss_saogoncalo;
using System.Xml;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        private nfsecomum.IPluginSolucao plugin = new plugins.plugin_simpliss_saogoncalo();

        /// <summary>
        /// The cast reaches conversion helpers that the interface does not expose.
        /// </summary>
        private plugins.plugin_simpliss_saogoncalo Classe()
        {
            return (plugins.plugin_simpliss_saogoncalo)plugin;
        }

        [Fact]
        public void VersaoInformaDois()
        {
            string versao = null;
            plugin.Versao(ref versao);
            Assert.Equal("2", versao);
        }

        [Fact]
        public void RetornaURLsDeProducaoEHomologacao()
        {
            string producao = null, homologacao = null;
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("https://wssaogoncalo.simplissweb.com.br/nfseservice.svc?wsdl", producao);
            Assert.Equal("https://wshomologacaoabrasf1.simplissweb.com.br/nfseservice.svc?wsdl", homologacao);
        }

        [Fact]
        public void EnvioSincronoNaoMexeNaResposta()
        {
            // The synchronous send leaves the ref response exactly as it was passed in.
            string resposta = "como veio";
            plugin.BeltaroEnviarLoteRpsSincrono(new nfsetipos.BeltaroEnviarLoteRpsEnvio(), "http://127.0.0.1:1/", null, 3, 10, ref resposta);
            Assert.Equal("como veio", resposta);
        }

        [Fact]
        public void ConsultaPorFaixaNaoImplementada()
        {
            string resposta = null;
            // Instead of calling the service, the range query returns a ListaMensagemRetorno
            // holding one message that names ConsultarNfseFaixa.
            plugin.BeltaroConsultarNfse(new nfsetipos.BeltaroConsultarNfseEnvio(), "http://127.0.0.1:1/", null, ref resposta);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            Assert.Equal("ListaMensagemRetorno", doc.DocumentElement.Name);
            Assert.Single(doc.GetElementsByTagName("MensagemRetorno"));
            Assert.Contains("ConsultarNfseFaixa", doc.SelectSingleNode("//Mensagem").InnerText);
        }

        /// <summary>
        /// When both numbers have twelve characters, each loses its first four characters and its
        /// leading zeros, so 202600000123 becomes 123. If either number is shorter, as with 123 or
        /// the eleven-character pair, both pass unchanged with their zeros.
        /// </summary>
        [Theory]
        [InlineData("202600000123", "202600000150", "123", "150")]
        [InlineData("123", "202600000150", "123", "202600000150")]
        [InlineData("00000000123", "00000000150", "00000000123", "00000000150")]
        public void ConsultaPorFaixaCortaOAnoSoComOsDoisNumerosLongos(string inicial, string final, string esperadoInicial, string esperadoFinal)
        {
            nfsetipos.ConsultarNfseFaixaEnvio envio = new nfsetipos.ConsultarNfseFaixaEnvio();
            envio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
            envio.Prestador.CpfCnpj.Item = "12345678909";
            envio.Prestador.InscricaoMunicipal = "555";
            envio.Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa();
            envio.Faixa.NumeroNfseInicial = inicial;
            envio.Faixa.NumeroNfseFinal = final;
            envio.Pagina = "1";

            ConsultarNfseFaixaEnvio dest = Classe().ConverteConsultarNfseEnvio(envio);

            Assert.Equal(esperadoInicial, dest.Faixa.NumeroNfseInicial);
            Assert.Equal(esperadoFinal, dest.Faixa.NumeroNfseFinal);
            Assert.Equal(ItemChoiceType.Cpf, dest.Prestador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", dest.Prestador.CpfCnpj.Item);
            Assert.Equal("1", dest.Pagina);
        }

        [Fact]
        public void CancelamentoTiraOsQuatroPrimeirosCaracteresDoNumero()
        {
            nfsetipos.CancelarNfseEnvio envio = new nfsetipos.CancelarNfseEnvio();
            envio.Pedido = new nfsetipos.tcPedidoCancelamento();
            envio.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
            // Unlike the range query, cancellation keeps the leading zeros: 202600000045 becomes
            // 00000045.
            envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "202600000045";

            CancelarNfseEnvio dest = Classe().ConverteCancelarNfseEnvio(envio);

            Assert.Equal("00000045", dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }

        /// <summary>
        /// Codes are accepted with or without the dot, and a one-digit group is padded, so both
        /// 9.01 and 901 give Item0901.
        /// </summary>
        [Theory]
        [InlineData("14.01", tsItemListaServico.Item1401)]
        [InlineData("1401", tsItemListaServico.Item1401)]
        [InlineData("40.01", tsItemListaServico.Item4001)]
        [InlineData("9.01", tsItemListaServico.Item0901)]
        [InlineData("901", tsItemListaServico.Item0901)]
        public void ItemDaListaDeServico(string item, tsItemListaServico esperado)
        {
            Assert.Equal(esperado, Classe().RetornaItemListaServico(item));
        }

        [Theory]
        [InlineData("99.99")]
        [InlineData("14.1")]
        public void ItemForaDaListaDeServicoFalha(string item)
        {
            Assert.Throws<ArgumentException>(() => Classe().RetornaItemListaServico(item));
        }

        [Theory]
        [InlineData("RJ", tsUf.RJ)]
        [InlineData("sp", tsUf.SP)]
        [InlineData("To", tsUf.TO)]
        [InlineData("XX", tsUf.DF)]
        [InlineData("", tsUf.DF)]
        public void UfEmQualquerCaixaEDFQuandoDesconhecida(string estado, tsUf esperado)
        {
            Assert.Equal(esperado, Classe().SelecionaUF(estado));
        }
    }
}

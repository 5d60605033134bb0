// Stand-in for São Gonçalo's ABRASF 2.03 NFS-e web service: SOAP over HttpListener, its state kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace prefeitura
{
    public class Prefeitura
    {
        private const string NAMESPACE_DADOS = "http://www.abrasf.org.br/nfse.xsd";
        private HttpListener ouvinte = new HttpListener();
        private int ultimoProtocolo;
        private int ultimaNfse;
        private Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private List<Nfse> nfses = new List<Nfse>();

        private class Lote
        {
            public string Prestador;
            public string Conteudo;
        }

        private class Nfse
        {
            public string Prestador;
            public long Numero;
            public string Rps;
            public string CompNfse;
            public bool Cancelada;
        }

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            new Prefeitura(prefixo);
            Console.WriteLine("Prefeitura ouvindo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public Prefeitura(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string resposta;
                try
                {
                    resposta = Processa(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></s:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + resposta + "</s:Body></s:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Processa(string soap)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.XmlResolver = null;
            envelope.LoadXml(soap);
            XmlNode corpo = envelope.GetElementsByTagName("Body", "*")[0];
            string operacao = corpo.FirstChild.LocalName.Replace("Request", "");
            XmlDocument dados = new XmlDocument();
            dados.XmlResolver = null;
            dados.LoadXml(envelope.GetElementsByTagName("nfseDadosMsg", "*")[0].InnerText);
            XmlNode pedido = dados.DocumentElement;
            string documento;
            if (operacao == "RecepcionarLoteRps")
            {
                documento = RecepcionaLote(Filho(pedido, "LoteRps"));
            }
            else if (operacao == "ConsultarLoteRps")
            {
                documento = ConsultaLote(pedido);
            }
            else if (operacao == "ConsultarNfsePorRps")
            {
                documento = ConsultaNfsePorRps(pedido);
            }
            else if (operacao == "CancelarNfse")
            {
                documento = Cancela(Filho(pedido, "Pedido"));
            }
            else
            {
                throw new InvalidOperationException("Operação " + operacao + " não atendida");
            }
            return "<" + operacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" + SecurityElement.Escape(documento) + "</outputXML></" + operacao + "Response>";
        }

        #region Operações

        private string RecepcionaLote(XmlNode lote)
        {
            string prestador = Prestador(Filho(lote, "CpfCnpj"));
            XmlNode listaRps = Filho(lote, "ListaRps");
            List<XmlNode> rpss = new List<XmlNode>();
            if (listaRps != null)
            {
                foreach (XmlNode rps in listaRps.ChildNodes)
                {
                    if (rps.LocalName == "Rps")
                    {
                        rpss.Add(rps);
                    }
                }
            }
            string mensagens = "";
            if (prestador == null)
            {
                mensagens += Mensagem("E01", "CpfCnpj do prestador não informado no lote", "Informe o CpfCnpj do prestador");
            }
            if (Valor(lote, "InscricaoMunicipal") == "")
            {
                mensagens += Mensagem("E02", "InscricaoMunicipal do prestador não informada no lote", "Informe a InscricaoMunicipal do prestador");
            }
            if (rpss.Count == 0)
            {
                mensagens += Mensagem("E03", "Lote sem RPS", "Informe ao menos um RPS");
            }
            if (Valor(lote, "QuantidadeRps") != rpss.Count.ToString())
            {
                mensagens += Mensagem("E04", "QuantidadeRps difere do número de RPS do lote", "Informe em QuantidadeRps o número de RPS do lote");
            }
            if (mensagens != "")
            {
                return Documento("EnviarLoteRpsResposta", "<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>");
            }

            string erros = "";
            foreach (XmlNode rps in rpss)
            {
                XmlNode identificacao = Filho(Filho(Filho(rps, "InfDeclaracaoPrestacaoServico"), "Rps"), "IdentificacaoRps");
                XmlNode servico = Filho(Filho(rps, "InfDeclaracaoPrestacaoServico"), "Servico");
                if (Decimal(Filho(servico, "Valores"), "ValorServicos") <= 0)
                {
                    erros += MensagemLote(identificacao, "E10", "ValorServicos deve ser maior que zero");
                }
                if (Valor(servico, "Discriminacao").Trim() == "")
                {
                    erros += MensagemLote(identificacao, "E11", "Discriminacao não informada");
                }
                if (ProcuraNfse(prestador, identificacao) != null)
                {
                    erros += MensagemLote(identificacao, "E12", "RPS já convertido em NFS-e");
                }
            }
            Lote novo = new Lote();
            novo.Prestador = prestador;
            if (erros != "")
            {
                novo.Conteudo = "<Situacao>3</Situacao><ListaMensagemRetornoLote>" + erros + "</ListaMensagemRetornoLote>";
            }
            else
            {
                string lista = "";
                foreach (XmlNode rps in rpss)
                {
                    lista += Emite(lote, prestador, rps);
                }
                novo.Conteudo = "<Situacao>4</Situacao><ListaNfse>" + lista + "</ListaNfse>";
            }
            ultimoProtocolo++;
            lotes[ultimoProtocolo.ToString()] = novo;
            return Documento("EnviarLoteRpsResposta",
                "<NumeroLote>" + SecurityElement.Escape(Valor(lote, "NumeroLote")) + "</NumeroLote>" +
                "<DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                "<Protocolo>" + ultimoProtocolo + "</Protocolo>");
        }

        private string ConsultaLote(XmlNode pedido)
        {
            Lote lote;
            if (!lotes.TryGetValue(Valor(pedido, "Protocolo"), out lote) || lote.Prestador != Prestador(Filho(Filho(pedido, "Prestador"), "CpfCnpj")))
            {
                return Documento("ConsultarLoteRpsResposta", "<ListaMensagemRetorno>" + Mensagem("E20", "Protocolo não encontrado para o prestador", "Confira <Protocolo> & <Prestador>") + "</ListaMensagemRetorno>");
            }
            return Documento("ConsultarLoteRpsResposta", lote.Conteudo);
        }

        private string ConsultaNfsePorRps(XmlNode pedido)
        {
            Nfse nfse = ProcuraNfse(Prestador(Filho(Filho(pedido, "Prestador"), "CpfCnpj")), Filho(pedido, "IdentificacaoRps"));
            if (nfse == null)
            {
                return Documento("ConsultarNfseRpsResposta", "<ListaMensagemRetorno>" + Mensagem("E30", "Nenhuma NFS-e emitida para o RPS", "Confira o RPS e o prestador") + "</ListaMensagemRetorno>");
            }
            return Documento("ConsultarNfseRpsResposta", nfse.CompNfse);
        }

        private string Cancela(XmlNode pedido)
        {
            XmlNode identificacao = Filho(Filho(pedido, "InfPedidoCancelamento"), "IdentificacaoNfse");
            string prestador = Prestador(Filho(identificacao, "CpfCnpj"));
            long numero;
            Nfse nfse = null;
            if (long.TryParse(Valor(identificacao, "Numero"), out numero))
            {
                foreach (Nfse emitida in nfses)
                {
                    if (emitida.Prestador == prestador && emitida.Numero == numero)
                    {
                        nfse = emitida;
                    }
                }
            }
            if (nfse == null)
            {
                return Documento("CancelarNfseResposta", "<ListaMensagemRetorno>" + Mensagem("E40", "NFS-e não encontrada para o prestador", "Confira o número da NFS-e e o prestador") + "</ListaMensagemRetorno>");
            }
            if (nfse.Cancelada)
            {
                return Documento("CancelarNfseResposta", "<ListaMensagemRetorno>" + Mensagem("E41", "NFS-e já cancelada", "Nenhuma") + "</ListaMensagemRetorno>");
            }
            nfse.Cancelada = true;
            return Documento("CancelarNfseResposta",
                "<RetCancelamento><NfseCancelamento versao=\"2.03\"><Confirmacao>" +
                "<Pedido>" + pedido.InnerXml + "</Pedido>" +
                "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora>" +
                "</Confirmacao></NfseCancelamento></RetCancelamento>");
        }

        #endregion

        #region Emissão

        private string Emite(XmlNode lote, string prestador, XmlNode rps)
        {
            XmlNode declaracao = Filho(rps, "InfDeclaracaoPrestacaoServico");
            XmlNode servico = Filho(declaracao, "Servico");
            XmlNode valores = Filho(servico, "Valores");
            XmlNode identificacao = Filho(Filho(declaracao, "Rps"), "IdentificacaoRps");
            decimal valorServicos = Decimal(valores, "ValorServicos");
            decimal aliquota = Decimal(valores, "Aliquota");
            decimal baseCalculo = valorServicos - Decimal(valores, "ValorDeducoes") - Decimal(valores, "DescontoIncondicionado");
            decimal valorIss = Math.Round(baseCalculo * aliquota / 100, 2, MidpointRounding.AwayFromZero);
            decimal valorLiquido = valorServicos - Decimal(valores, "ValorPis") - Decimal(valores, "ValorCofins") - Decimal(valores, "ValorInss")
                - Decimal(valores, "ValorIr") - Decimal(valores, "ValorCsll") - Decimal(valores, "OutrasRetencoes")
                - (Valor(servico, "IssRetido") == "1" ? valorIss : 0)
                - Decimal(valores, "DescontoIncondicionado") - Decimal(valores, "DescontoCondicionado");

            Nfse nfse = new Nfse();
            ultimaNfse++;
            nfse.Numero = ultimaNfse;
            nfse.Prestador = prestador;
            nfse.Rps = ChaveRps(identificacao);
            string codigoVerificacao = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(prestador + "|" + nfse.Numero + "|" + nfse.Rps + "|" + valorServicos))).Replace("-", "").Substring(0, 8);
            XmlNode cpfCnpj = Filho(lote, "CpfCnpj");
            nfse.CompNfse = "<CompNfse><Nfse versao=\"2.03\"><InfNfse Id=\"N" + nfse.Numero + "\">" +
                "<Numero>" + nfse.Numero + "</Numero>" +
                "<CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao>" +
                "<DataEmissao>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" +
                "<ValoresNfse>" +
                "<BaseCalculo>" + Texto(baseCalculo) + "</BaseCalculo>" +
                "<Aliquota>" + aliquota.ToString(CultureInfo.InvariantCulture) + "</Aliquota>" +
                "<ValorIss>" + Texto(valorIss) + "</ValorIss>" +
                "<ValorLiquidoNfse>" + Texto(valorLiquido) + "</ValorLiquidoNfse>" +
                "</ValoresNfse>" +
                "<PrestadorServico><IdentificacaoPrestador>" +
                "<CpfCnpj>" + cpfCnpj.InnerXml + "</CpfCnpj>" +
                "<InscricaoMunicipal>" + SecurityElement.Escape(Valor(lote, "InscricaoMunicipal")) + "</InscricaoMunicipal>" +
                "</IdentificacaoPrestador></PrestadorServico>" +
                "<OrgaoGerador><CodigoMunicipio>3304904</CodigoMunicipio><Uf>RJ</Uf></OrgaoGerador>" +
                "<DeclaracaoPrestacaoServico>" + rps.InnerXml + "</DeclaracaoPrestacaoServico>" +
                "</InfNfse></Nfse></CompNfse>";
            nfses.Add(nfse);
            return nfse.CompNfse;
        }

        private Nfse ProcuraNfse(string prestador, XmlNode identificacao)
        {
            foreach (Nfse nfse in nfses)
            {
                if (nfse.Prestador == prestador && nfse.Rps == ChaveRps(identificacao))
                {
                    return nfse;
                }
            }
            return null;
        }

        #endregion

        #region Leitura e escrita

        private static XmlNode Filho(XmlNode no, string nome)
        {
            if (no == null)
            {
                return null;
            }
            foreach (XmlNode filho in no.ChildNodes)
            {
                if (filho.NodeType == XmlNodeType.Element && filho.LocalName == nome)
                {
                    return filho;
                }
            }
            return null;
        }

        private static string Valor(XmlNode no, string nome)
        {
            XmlNode filho = Filho(no, nome);
            return filho == null ? "" : filho.InnerText;
        }

        private static decimal Decimal(XmlNode no, string nome)
        {
            string valor = Valor(no, nome);
            return valor == "" ? 0 : decimal.Parse(valor, CultureInfo.InvariantCulture);
        }

        private static string Texto(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Prestador(XmlNode cpfCnpj)
        {
            XmlNode documento = Filho(cpfCnpj, "Cnpj") ?? Filho(cpfCnpj, "Cpf");
            if (documento == null || documento.InnerText.Trim() == "")
            {
                return null;
            }
            return documento.LocalName + ":" + documento.InnerText.Trim();
        }

        private static string ChaveRps(XmlNode identificacao)
        {
            return Valor(identificacao, "Numero") + "|" + Valor(identificacao, "Serie") + "|" + Valor(identificacao, "Tipo");
        }

        private static string Mensagem(string codigo, string mensagem, string correcao)
        {
            return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) + "</Mensagem><Correcao>" + SecurityElement.Escape(correcao) + "</Correcao></MensagemRetorno>";
        }

        private static string MensagemLote(XmlNode identificacao, string codigo, string mensagem)
        {
            return "<MensagemRetorno><IdentificacaoRps>" + identificacao.InnerXml + "</IdentificacaoRps><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem></MensagemRetorno>";
        }

        private static string Documento(string raiz, string conteudo)
        {
            return "<" + raiz + " xmlns=\"" + NAMESPACE_DADOS + "\">" + conteudo + "</" + raiz + ">";
        }

        #endregion
    }
}

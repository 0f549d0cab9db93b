// Stand-in for the municipal NFS-e web service (lote_rps_service, SOAP rpc/encoded, namespace
// urn:loterpswsdl), which cannot be reached from here. Written from the plug-in's two calls and
// from what it parses of the replies; it keeps its lots in memory.
// Usage: mono servico_memory.exe PORTA CNPJ HASH   (listens on http://127.0.0.1:PORTA/)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace servico
{
    public class ServicoLoteRps
    {
        private class Nota
        {
            public string NumeroRps, SerieRps, TipoRps, DataEmissaoRps, Numero, CodigoVerificacao;
        }

        private class Lote
        {
            public List<Nota> Notas = new List<Nota>();
            public string DataEmissao; // set when the lot is processed, at its first consult
        }

        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace XSI = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace URN = "urn:loterpswsdl";

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly string cnpj, hash;
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly HashSet<string> rpsEnviados = new HashSet<string>();
        private int ultimoProtocolo;
        private int ultimaNfse;

        public ServicoLoteRps(int porta, string cnpj, string hash)
        {
            this.cnpj = cnpj;
            this.hash = hash;
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia()
        {
            ouvinte.Start();
            Thread t = new Thread(Atende);
            t.IsBackground = true;
            t.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = ouvinte.GetContext(); }
                catch (Exception) { return; }
                byte[] corpo;
                try
                {
                    XmlDocument req = new XmlDocument();
                    req.Load(ctx.Request.InputStream);
                    corpo = System.Text.Encoding.UTF8.GetBytes(Responde(req));
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                }
                catch (Exception e)
                {
                    ctx.Response.StatusCode = 500;
                    corpo = System.Text.Encoding.UTF8.GetBytes(e.Message);
                }
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>Answers one SOAP request; the body's element tells the two calls apart.</summary>
        private string Responde(XmlDocument req)
        {
            XmlElement chamada = (XmlElement)req.GetElementsByTagName("Body", SOAP.NamespaceName)[0].SelectSingleNode("*");
            XElement resposta;
            lock (lotes)
            {
                if (Param(chamada, "cnpjPrestador") != cnpj || Param(chamada, "hashValidador") != hash)
                    resposta = Erros("CNPJ do prestador ou hash validador inválido.");
                else if (chamada.LocalName == "tm_lote_rps_service.importarLoteRPS")
                    resposta = Importa(Param(chamada, "xml"));
                else if (chamada.LocalName == "tm_lote_rps_service.consultarLoteRPS")
                    resposta = Consulta(Param(chamada, "protocolo"));
                else
                    throw new InvalidOperationException("Método desconhecido: " + chamada.LocalName);
            }
            XElement envelope = new XElement(SOAP + "Envelope",
                new XAttribute(XNamespace.Xmlns + "SOAP-ENV", SOAP), new XAttribute(XNamespace.Xmlns + "ns1", URN),
                new XAttribute(XNamespace.Xmlns + "xsi", XSI), new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                new XElement(SOAP + "Body",
                    new XElement(URN + (chamada.LocalName + "Response"),
                        new XElement("return", new XAttribute(XSI + "type", "xsd:string"), resposta.ToString(SaveOptions.DisableFormatting)))));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
        }

        private static string Param(XmlElement chamada, string nome)
        {
            foreach (XmlNode n in chamada.ChildNodes)
                if (n.LocalName == nome)
                    return n.InnerText;
            return null;
        }

        private static XElement Erros(params string[] mensagens)
        {
            return new XElement("RespostaLoteRps", new XElement("erros", mensagens.Select(m => new XElement("erro", m))));
        }

        private XElement Importa(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Lote lote = new Lote();
            List<string> erros = new List<string>();
            foreach (XmlElement inf in doc.GetElementsByTagName("InfRps"))
            {
                Nota n = new Nota();
                n.NumeroRps = inf["IdentificacaoRps"]["Numero"].InnerText;
                n.SerieRps = inf["IdentificacaoRps"]["Serie"].InnerText;
                n.TipoRps = inf["IdentificacaoRps"]["Tipo"].InnerText;
                n.DataEmissaoRps = DateTime.Parse(inf["DataEmissao"].InnerText).ToString("dd/MM/yyyy");
                if (rpsEnviados.Contains(n.NumeroRps + "/" + n.SerieRps))
                    erros.Add("RPS " + n.NumeroRps + " série " + n.SerieRps + " já foi enviado.");
                lote.Notas.Add(n);
            }
            if (erros.Count > 0)
                return Erros(erros.ToArray());
            foreach (Nota n in lote.Notas)
            {
                rpsEnviados.Add(n.NumeroRps + "/" + n.SerieRps);
                n.Numero = DateTime.Now.Year.ToString("0000") + (++ultimaNfse).ToString("00000000");
                n.CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            }
            // The date and a sequence: a protocolo never reads as an NFS-e sequence number, whose
            // control files share the plug-in's folder.
            string protocolo = DateTime.Now.ToString("yyyyMMdd") + (++ultimoProtocolo).ToString("000000");
            lotes[protocolo] = lote;
            return new XElement("RespostaLoteRps", new XElement("status", "Lote recebido"), new XElement("protocolo", protocolo));
        }

        private XElement Consulta(string protocolo)
        {
            Lote lote;
            if (protocolo == null || !lotes.TryGetValue(protocolo, out lote))
                return Erros("Protocolo " + protocolo + " não encontrado.");
            if (lote.DataEmissao == null)
            {
                lote.DataEmissao = DateTime.Now.ToString("dd/MM/yyyy");
                return Erros("Lote em processamento. Aguarde e consulte novamente.");
            }
            return new XElement("RespostaLoteRps", new XElement("notas", lote.Notas.Select(n => new XElement("nota",
                new XElement("Numero", n.Numero), new XElement("CodigoVerificacao", n.CodigoVerificacao),
                new XElement("DataEmissao", lote.DataEmissao), new XElement("NumeroRps", n.NumeroRps),
                new XElement("SerieRps", n.SerieRps), new XElement("TipoRps", n.TipoRps),
                new XElement("DataEmissaoRps", n.DataEmissaoRps)))));
        }

        public static void Main(string[] args)
        {
            ServicoLoteRps servico = new ServicoLoteRps(int.Parse(args[0]), args[1], args[2]);
            servico.Inicia();
            Console.WriteLine("Serviço de lotes RPS em http://127.0.0.1:" + args[0] + "/ (CNPJ " + args[1] + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

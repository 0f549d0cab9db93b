// Stand-in for the host program's library (namespace nfsecomum), which is not part of this
// project. Written from the plug-in's calls: the log, the schema validator and the replies the
// host gives for a lot that stays unprocessed and for an operation the plug-in does not offer.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsetipos;

namespace nfsecomum
{
    public static class Log
    {
        private const string ARQUIVO = "nfse.log";

        /// <summary>Appends the line, with the time, to the log file in the working directory.</summary>
        public static void WriteLine(string linha)
        {
            File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file xsd, found beside the running program; ns "" is
        /// a schema with no target namespace. The first error is thrown with the schema's message.
        /// </summary>
        public static void ValidaXML(string ns, string xsd, XmlDocument doc)
        {
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(ns == "" ? null : ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xsd));
            doc.Validate((sender, e) => { throw new XmlSchemaValidationException(e.Message, e.Exception); });
        }
    }

    public static class Rotinas
    {
        /// <summary>The reply for a lot still unprocessed after every attempt.</summary>
        public static string LoteNaoProcessado()
        {
            ConsultarLoteRpsResposta r = new ConsultarLoteRpsResposta();
            r.Situacao = 2;
            r.Item = Mensagem("E99", "Lote ainda não processado pela prefeitura. Consulte-o novamente mais tarde.");
            return Serializa(r, null);
        }

        /// <summary>The reply "&lt;operacao&gt;Resposta" for an operation the plug-in does not offer.</summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            ConsultarNfseRpsResposta r = new ConsultarNfseRpsResposta();
            r.Item = Mensagem("E99", "Operação " + operacao + " não disponível para este município.");
            XmlRootAttribute raiz = new XmlRootAttribute(operacao + "Resposta");
            raiz.Namespace = "http://www.abrasf.org.br/nfse.xsd";
            return Serializa(r, raiz);
        }

        private static ListaMensagemRetorno Mensagem(string codigo, string texto)
        {
            ListaMensagemRetorno l = new ListaMensagemRetorno();
            l.MensagemRetorno = new tcMensagemRetorno[] { new tcMensagemRetorno() };
            l.MensagemRetorno[0].Codigo = codigo;
            l.MensagemRetorno[0].Mensagem = texto;
            return l;
        }

        private static string Serializa(object o, XmlRootAttribute raiz)
        {
            StringWriter w = new StringWriter();
            new XmlSerializer(o.GetType(), raiz).Serialize(w, o);
            return w.ToString();
        }
    }
}

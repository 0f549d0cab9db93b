// The host program's part, in short: creates plugin_memory as an IPluginSolucao, runs under the
// pt-BR culture as the host does, fills the request from an ABRASF lot file or from the
// arguments, calls the job and prints resposta. Url, Usuario and Senha come from exemplo.exe.config
// or from --url=, --usuario=, --senha=.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using nfsetipos;

namespace exemplo
{
    /// <summary>
    /// Main reads options and the command, builds the request for that command with EnvioLote or
    /// Prestador, passes it to plugin_memory and prints the reply that the plug-in writes into
    /// resposta.
    /// </summary>
    public static class Exemplo
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, when no command is left after the options
        /// or the command matches no case.
        /// </summary>
        private const string USO = @"uso: mono exemplo.exe [--url=URL] [--usuario=CNPJ] [--senha=SENHA] COMANDO
  urls
  enviar LOTE.xml [CODIGO_MUNICIPIO_PRESTADOR]
  enviar-sincrono LOTE.xml TENTATIVAS INTERVALO_S [CODIGO_MUNICIPIO_PRESTADOR]
  consultar-lote CNPJ PROTOCOLO
  consultar-nfse CNPJ NUMERO_NFSE
  consultar-nfse-rps CNPJ NUMERO_RPS SERIE TIPO
  cancelar";

        /// <summary>
        /// Returns 0 after printing the reply and 2 for a missing or unknown command. A command
        /// given with too few arguments throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public static int Main(string[] args)
        {
            // This is set before anything is read, so int.Parse, sbyte.Parse and all formatting
            // done on this thread follow pt-BR, with a comma as decimal separator and the day
            // first in dates.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            // AppSettings gives null for a key that is absent, so url, Usuario and Senha stay null
            // unless an option sets them.
            string url = ConfigurationManager.AppSettings["Url"];
            Credenciais cred = new Credenciais();
            cred.Usuario = ConfigurationManager.AppSettings["Usuario"];
            cred.Senha = ConfigurationManager.AppSettings["Senha"];
            List<string> a = new List<string>();
            // Options may come before or after the command, and a later one overrides an earlier
            // one and the config file. Each Substring length equals its prefix length:
            // "--senha=abc" gives Substring(8) = "abc". All other arguments keep their order in a,
            // so a[0] is the command and a[1] onward are its arguments.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--url=")) url = arg.Substring(6);
                else if (arg.StartsWith("--usuario=")) cred.Usuario = arg.Substring(10);
                else if (arg.StartsWith("--senha=")) cred.Senha = arg.Substring(8);
                else a.Add(arg);
            }

            IPluginSolucao plugin = new plugins.plugin_memory();
            string resposta = "";
            // When args hold only options, a is empty and the switch gets "", which falls to
            // default.
            switch (a.Count > 0 ? a[0] : "")
            {
                case "urls":
                    string producao = "", homologacao = "";
                    // This command sends no request: it uses neither url nor cred and reads both
                    // addresses back through the ref strings.
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    resposta = "producao: " + producao + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "enviar":
                    // The municipality code is optional at a[2]. When it is null, EnvioLote leaves
                    // out ComplementoLote. Every call passes null as the certificate.
                    plugin.BeltaroEnviarLoteRps(EnvioLote(a[1], a.Count > 2 ? a[2] : null, cred), url, null, ref resposta);
                    break;
                case "enviar-sincrono":
                    // a[2] is the number of attempts and a[3] the interval, both parsed as int.
                    // The optional municipality moves to a[4], so "enviar-sincrono L.xml 5 10"
                    // gives 5 attempts of 10 and no ComplementoLote.
                    plugin.BeltaroEnviarLoteRpsSincrono(EnvioLote(a[1], a.Count > 4 ? a[4] : null, cred), url, null, int.Parse(a[2]), int.Parse(a[3]), ref resposta);
                    break;
                case "consultar-lote":
                    BeltaroConsultarLoteRpsEnvio lote = new BeltaroConsultarLoteRpsEnvio();
                    lote.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                    lote.ConsultarLoteRpsEnvio.Prestador = Prestador(a[1]);
                    lote.ConsultarLoteRpsEnvio.Protocolo = a[2];
                    lote.Credenciais = cred;
                    plugin.BeltaroConsultarLoteRps(lote, url, null, ref resposta);
                    break;
                case "consultar-nfse":
                    BeltaroConsultarNfseEnvio nfse = new BeltaroConsultarNfseEnvio();
                    nfse.ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio();
                    nfse.ConsultarNfseFaixaEnvio.Prestador = Prestador(a[1]);
                    nfse.ConsultarNfseFaixaEnvio.Faixa = new ConsultarNfseFaixaEnvioFaixa();
                    // Only the first number of the range is set, and no final number is given.
                    nfse.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = a[2];
                    nfse.Credenciais = cred;
                    plugin.BeltaroConsultarNfse(nfse, url, null, ref resposta);
                    break;
                case "consultar-nfse-rps":
                    BeltaroConsultarNfseRpsEnvio rps = new BeltaroConsultarNfseRpsEnvio();
                    rps.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    rps.ConsultarNfseRpsEnvio.Prestador = Prestador(a[1]);
                    rps.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    rps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = a[2];
                    rps.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = a[3];
                    // Tipo must parse to -128..127. A value out of that range throws
                    // OverflowException.
                    rps.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(a[4]);
                    rps.Credenciais = cred;
                    plugin.BeltaroConsultarNfseRps(rps, url, null, ref resposta);
                    break;
                case "cancelar":
                    // This request is empty: it has no credentials and nothing from the arguments.
                    plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine(USO);
                    return 2;
            }
            // The exit code is 0 whatever the reply text holds.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>The send request: the ABRASF lot read from its file, and the provider's municipality when given.</summary>
        public static BeltaroEnviarLoteRpsEnvio EnvioLote(string arquivo, string codigoMunicipio, Credenciais cred)
        {
            // Credenciais is shared by reference with the caller's object, not copied.
            BeltaroEnviarLoteRpsEnvio envio = new BeltaroEnviarLoteRpsEnvio();
            using (StreamReader r = new StreamReader(arquivo))
                envio.EnviarLoteRpsEnvio = (EnviarLoteRpsEnvio)new XmlSerializer(typeof(EnviarLoteRpsEnvio)).Deserialize(r);
            envio.Credenciais = cred;
            // Each nested object starts null, so the whole chain is created before CodigoMunicipio
            // is set. A code that is not an int makes int.Parse throw FormatException.
            if (codigoMunicipio != null)
            {
                envio.ComplementoLote = new ComplementoLote();
                envio.ComplementoLote.DadosPrestador = new tcDadosPrestador();
                envio.ComplementoLote.DadosPrestador.Endereco = new tcEndereco();
                envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = int.Parse(codigoMunicipio);
            }
            return envio;
        }

        /// <summary>The provider of a consult, by its CNPJ.</summary>
        public static tcIdentificacaoPrestador Prestador(string cnpj)
        {
            tcIdentificacaoPrestador p = new tcIdentificacaoPrestador();
            p.CpfCnpj = new tcCpfCnpj();
            // XmlChoiceIdentifier makes XmlSerializer name the Item element from ItemElementName,
            // so this writes <Cnpj>. Cnpj is the enum's zero value, so the line after only makes
            // the default explicit.
            p.CpfCnpj.Item = cnpj;
            p.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
            return p;
        }
    }
}

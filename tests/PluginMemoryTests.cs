/*
 * Runs the plug-in end to end and checks the XML text it returns through its ref parameter, plus
 * the control files and log it writes in the working directory. The constructor creates a fresh
 * temporary directory, makes it current, switches the culture and starts the service on a port
 * found free. Dispose undoes each of these steps, so every test starts with no control files, no
 * log and no password file. The helpers chain together: Lote builds the request, Envia sends it,
 * Protocolo pulls the protocol out of the reply and ConsultaLote polls with it. The service
 * reports the lot as processing on the first consultation and issues the NFS-e on the second,
 * which EnviaEProcessa relies on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using nfsecomum;
using nfsetipos;
using Xunit;

// The plug-in keeps its files in the working directory, which each test sets for itself.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Each test runs the plug-in as the example joins it, in a working directory of its own, under
    /// the pt-BR culture, against the web service stand-in on a free loopback port.
    /// </summary>
    public class PluginMemoryTests : IDisposable
    {
        private const string CNPJ = "11222333000181";
        private const string HASH = "hash-de-teste";
        private readonly string dirAnterior = Environment.CurrentDirectory;
        private readonly CultureInfo culturaAnterior = Thread.CurrentThread.CurrentCulture;
        /// <summary>
        /// The Guid in "N" format is 32 hex digits without hyphens, so each test instance gets a
        /// directory that no earlier run left behind.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "plugin_memory_" + Guid.NewGuid().ToString("N"));
        private readonly servico.ServicoLoteRps servico;
        private readonly string url;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test also gets its own plug-in
        /// object.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugins.plugin_memory();

        public PluginMemoryTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            // Binding to port 0 lets the operating system choose a free port. The port is read and
            // the listener released so the service can bind it next.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servico = new servico.ServicoLoteRps(porta, CNPJ, HASH);
            servico.Inicia();
            url = "http://127.0.0.1:" + porta + "/";
        }

        public void Dispose()
        {
            // The service is stopped before the directory goes away. The current directory is
            // restored before the delete, because Windows will not delete a directory that is
            // still current. The recursive delete also removes the control folder and the log.
            servico.Para();
            Environment.CurrentDirectory = dirAnterior;
            Thread.CurrentThread.CurrentCulture = culturaAnterior;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The user is always the CNPJ and only the password varies, which lets tests pass a wrong
        /// hash.
        /// </summary>
        private Credenciais Cred(string senha)
        {
            Credenciais c = new Credenciais();
            c.Usuario = CNPJ;
            c.Senha = senha;
            return c;
        }

        /// <summary>The example's lot: RPS 101 for this municipality, RPS 102 for a tomador in Tocantins.</summary>
        private BeltaroEnviarLoteRpsEnvio Lote(string senha = HASH)
        {
            // lote.xml is read from the test output folder rather than the working directory,
            // because the working directory is the empty temporary folder.
            return exemplo.Exemplo.EnvioLote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lote.xml"), null, Cred(senha));
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            // The plug-in writes its reply through the ref argument, so the initial value is only
            // a placeholder.
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string ConsultaLote(string protocolo, string senha = HASH)
        {
            BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio.Prestador = exemplo.Exemplo.Prestador(CNPJ);
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            envio.Credenciais = Cred(senha);
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string numero)
        {
            BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio();
            envio.ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio();
            envio.ConsultarNfseFaixaEnvio.Prestador = exemplo.Exemplo.Prestador(CNPJ);
            envio.ConsultarNfseFaixaEnvio.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            envio.Credenciais = Cred(HASH);
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);
            return resposta;
        }

        private static string Protocolo(string resposta)
        {
            // When the reply has no Protocolo element, the match fails and Groups[1].Value is the
            // empty string. Tests compare against "" to detect a refused lot.
            return Regex.Match(resposta, "<Protocolo>(.*)</Protocolo>").Groups[1].Value;
        }

        /// <summary>Sends the lot and consults it twice, so that the service has issued its NFS-e.</summary>
        private string EnviaEProcessa()
        {
            // The first consultation returns Situacao 2 and the second returns Situacao 4 with the
            // NFS-e, so both calls are needed before the NFS-e can be queried.
            string protocolo = Protocolo(Envia(Lote()));
            ConsultaLote(protocolo);
            ConsultaLote(protocolo);
            return protocolo;
        }

        // The jobs, one test each.

        [Fact]
        public void RetornaURLs_DaAsDuasUrls()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("http://www.nfsebrasil.net.br/nfse/ws/lote_rps_service.php", producao);
            Assert.Equal("http://web1.memory.com.br:81/nfse/ws/lote_rps_service.php", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_DaOProtocoloEGravaOsArquivosDeControle()
        {
            string resposta = Envia(Lote());
            string protocolo = Protocolo(resposta);
            Assert.NotEqual("", protocolo);
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            // The file named after the protocol holds the RPS number, series, type and a further
            // value. The file keyed by number and series maps the RPS back to its protocol.
            Assert.Equal(new[] { "101", "A", "1", "3120904" }, File.ReadAllLines("controle/" + CNPJ + "." + protocolo));
            Assert.Equal(new[] { protocolo, "3120904" }, File.ReadAllLines("controle/" + CNPJ + ".101.A"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_EsperaAteANfse()
        {
            string resposta = "";
            // With 2 here, the plug-in reaches the second consultation and returns the issued
            // NFS-e. With 1 it gives up, as the later test shows.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, null, 2, 0, ref resposta);
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<Numero>00000001</Numero>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps_EmProcessamentoDepoisComANfse()
        {
            string protocolo = Protocolo(Envia(Lote()));
            string resposta = ConsultaLote(protocolo);
            Assert.Contains("<Situacao>2</Situacao>", resposta);
            Assert.DoesNotContain("ListaMensagemRetorno", resposta);
            resposta = ConsultaLote(protocolo);
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<Numero>00000001</Numero>", resposta);
            Assert.Contains("<Numero>101</Numero>", resposta);
            Assert.Contains("<DataEmissao>2026-12-01</DataEmissao>", resposta);
        }

        [Fact]
        public void ConsultarNfse_PeloNumeroComPrefixoDoAno()
        {
            EnviaEProcessa();
            // The number is prefixed with the current year, so in 2026 the request asks for
            // "202600000001", and the reply still shows the eight-digit number.
            string resposta = ConsultaNfse(DateTime.Now.Year + "00000001");
            Assert.Contains("<Numero>00000001</Numero>", resposta);
            Assert.Contains("<Numero>101</Numero>", resposta);
            Assert.Contains("<Serie>A</Serie>", resposta);
        }

        [Fact]
        public void ConsultarNfseRps_PeloRpsComZerosAEsquerda()
        {
            EnviaEProcessa();
            BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio.Prestador = exemplo.Exemplo.Prestador(CNPJ);
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
            // "0101" carries a leading zero, yet it still finds RPS 101, so the number is compared
            // without leading zeros.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "0101";
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = "A";
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
            envio.Credenciais = Cred(HASH);
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            Assert.Contains("<CompNfse>", resposta);
            Assert.Contains("<Numero>00000001</Numero>", resposta);
        }

        [Fact]
        public void CancelarNfse_NaoEOferecido()
        {
            string resposta = "";
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, null, ref resposta);
            // The reply must equal, character for character, the fixed text that Rotinas builds
            // for an operation the plug-in does not offer.
            Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), resposta);
        }

        // The rules and error paths that the jobs rest on.

        [Fact]
        public void SenhaErrada_DaMensagensE99AoEnviarEAoConsultar()
        {
            string resposta = Envia(Lote("errada"));
            Assert.DoesNotContain("<Protocolo>", resposta);
            Assert.Contains("<Codigo>E99</Codigo>", resposta);
            Assert.Contains("hash validador inválido", resposta);

            // The lot is first sent with the right hash so that a real protocol exists. Consulting
            // it with the wrong hash then gives Situacao 3 and E99.
            resposta = ConsultaLote(Protocolo(Envia(Lote())), "errada");
            Assert.Contains("<Situacao>3</Situacao>", resposta);
            Assert.Contains("<Codigo>E99</Codigo>", resposta);
            Assert.Contains("hash validador inválido", resposta);
        }

        [Fact]
        public void LoteForaDoEsquema_NaoChegaAoServico()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            // A null Discriminacao on the second RPS puts the lot outside the schema. The plug-in
            // throws before any request goes out, so the log holds no RESPOSTA entry.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            Assert.ThrowsAny<Exception>(() => Envia(envio));
            Assert.DoesNotContain("RESPOSTA", File.ReadAllText("nfse.log"));
            // The service has not seen these RPS: the same lot, valid, is accepted.
            Assert.NotEqual("", Protocolo(Envia(Lote())));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_LoteNaoProcessadoNasTentativas()
        {
            string resposta = "";
            // A single attempt only ever sees Situacao 2, so the plug-in returns the not-processed
            // message.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, null, 1, 0, ref resposta);
            Assert.Equal(Rotinas.LoteNaoProcessado(), resposta);
        }

        [Fact]
        public void SenhaMemoryTxt_SubstituiASenhaEOLogOcultaOHash()
        {
            // The hash in senha_memory.txt, written with a trailing newline, takes the place of
            // the wrong password on both sending and consulting.
            File.WriteAllText("senha_memory.txt", HASH + Environment.NewLine);
            string protocolo = Protocolo(Envia(Lote("errada")));
            Assert.NotEqual("", protocolo);
            Assert.Contains("<Situacao>2</Situacao>", ConsultaLote(protocolo, "errada"));
            string log = File.ReadAllText("nfse.log");
            // The log masks the hash as ****, and the real hash appears nowhere in it.
            Assert.Contains("<hashValidador xsi:type=\"xsd:string\">****</hashValidador>", log);
            Assert.DoesNotContain(HASH, log);
        }

        [Fact]
        public void NomeDeControleForaDeControle_ERecusado()
        {
            // The protocol becomes part of a control file name. A value that climbs out of the
            // control folder is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => ConsultaLote("/../../" + CNPJ));
        }

        [Fact]
        public void Conversao_ParaOLeiauteDaPrefeitura()
        {
            Envia(Lote());
            string log = File.ReadAllText("nfse.log");
            // The first EnviarLoteRpsEnvio element is cut out of the log text and parsed on its
            // own.
            int inicio = log.IndexOf("<EnviarLoteRpsEnvio");
            int fim = log.IndexOf("</EnviarLoteRpsEnvio>") + "</EnviarLoteRpsEnvio>".Length;
            XmlDocument enviado = new XmlDocument();
            // PreserveWhitespace keeps the single-space values of Telefone and Email, which would
            // otherwise load as empty.
            enviado.PreserveWhitespace = true;
            enviado.LoadXml(log.Substring(inicio, fim - inicio));
            Func<string, string> valor = caminho => enviado.SelectSingleNode(caminho).InnerText;

            Assert.Equal("1", valor("/EnviarLoteRpsEnvio/LoteRps/@Id"));
            Assert.Equal("101", valor("//Rps[1]/InfRps/@Id"));
            // The decimal point appears even under the pt-BR culture set in the constructor, whose
            // own separator is a comma.
            Assert.Equal("1500.46", valor("//Rps[1]//ValorServicos"));
            Assert.Equal("3.00", valor("//Rps[1]//Aliquota"));
            Assert.Equal("1", valor("//Rps[1]/InfRps/NaturezaOperacao"));
            Assert.Equal("2", valor("//Rps[2]/InfRps/NaturezaOperacao"));
            Assert.Equal("Sala3A", valor("//Rps[1]//Tomador/Endereco/Complemento"));
            // Empty tomador fields are sent as a single space.
            Assert.Equal(" ", valor("//Rps[2]//Tomador/Telefone"));
            Assert.Equal(" ", valor("//Rps[2]//Tomador/Email"));
            Assert.Equal("TO", valor("//Rps[2]//Tomador/Endereco/Uf"));
        }

        [Fact]
        public void NumeroDaNfse_SemPrefixoNemZerosNoArquivoDeControle()
        {
            string protocolo = EnviaEProcessa();
            // The control file is keyed by the NFS-e number with no year prefix or zeros. It lists
            // the RPS number, series, type, protocol and the further value, and a query with
            // "00000001" and no year still finds the NFS-e.
            Assert.Equal(new[] { "101", "A", "1", protocolo, "3120904" }, File.ReadAllLines("controle/" + CNPJ + ".1"));
            Assert.Contains("<Numero>00000001</Numero>", ConsultaNfse("00000001"));
        }
    }
}

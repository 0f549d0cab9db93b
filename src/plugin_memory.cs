/*
 * Adapts the common NFS-e operations of IPluginSolucao to one municipal web service. Batches are
 * converted to the service's own schema, validated and sent, and the replies are mapped back to
 * the common response types and returned as UTF-8 XML strings. Sending uses a generated SOAP
 * client, while the three query operations build their SOAP envelopes by hand and post them with
 * Transmite. The service is queried by protocolo, so the methods share state through small text
 * files under the controle folder, written by the send and batch-query methods and read by the
 * queries. A batch must therefore be sent through this class before any of its queries can
 * succeed.
 */
using System;
using System.Web.Services;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Text;
using System.Net;
using nfsetipos;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Holds no instance fields, so each call depends only on its arguments, the control files and
    /// the optional password file in the working directory.
    /// </summary>
    public class plugin_memory : IPluginSolucao
    {
        #region Constantes
        /// <summary>
        /// Appended to the first log line of each public operation, so every logged call carries
        /// this label.
        /// </summary>
        private const string VERSAO = "v1.0.4 03/11/2014";
        /// <summary>
        /// Passed as the namespace argument to ValidadorXml.ValidaXML together with the schema file
        /// name.
        /// </summary>
        private const string NAMESPACE = "";
        #endregion

        /// <summary>
        /// Returns the first line of senha_memory.txt when that file exists in the current working
        /// directory, and otherwise the password passed in. The file therefore overrides the
        /// credentials of every request that goes through this method, both sends and queries.
        /// </summary>
        private string PegaSenha(string senha) {
            if(System.IO.File.Exists("senha_memory.txt")) {
                System.IO.StreamReader file = new System.IO.StreamReader("senha_memory.txt");
                string s = file.ReadLine();
                file.Close();
                return s;
            }
            return senha;
        }

        /// <summary>
        /// Maps a control-file name to a full path inside the controle folder under the current
        /// working directory. Both paths are made absolute first, so a name such as "..\x" or an
        /// absolute path resolves outside the folder and raises ArgumentException before any file
        /// is opened. The folder itself is not created here.
        /// </summary>
        private string CaminhoControle(string nome)
        {
            string pasta = System.IO.Path.GetFullPath("controle");
            string caminho = System.IO.Path.GetFullPath(System.IO.Path.Combine(pasta, nome));
            // Comparing against the folder plus a trailing separator stops a sibling folder such
            // as controle2 from passing the prefix test; case is ignored.
            if (!caminho.StartsWith(pasta + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo de controle inválido: " + nome);
            return caminho;
        }

        /// <summary>
        /// Returns a copy of a SOAP envelope for logging, with the content of every hashValidador
        /// element replaced by four asterisks and the element's attributes kept through the $1
        /// group. Singleline lets .*? cross line breaks, and the lazy match stops at the nearest
        /// closing tag.
        /// </summary>
        private string OcultaSenha(string envelope)
        {
            return System.Text.RegularExpressions.Regex.Replace(envelope, "<hashValidador([^>]*)>.*?</hashValidador>", "<hashValidador$1>****</hashValidador>", System.Text.RegularExpressions.RegexOptions.Singleline);
        }
        
        /// <summary>
        /// Overwrites both ref parameters with fixed production and test endpoint addresses; no
        /// other method in this class reads them.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://www.nfsebrasil.net.br/nfse/ws/lote_rps_service.php";
            homologacao = "http://web1.memory.com.br:81/nfse/ws/lote_rps_service.php";
        }

        /// <summary>
        /// Sends a batch and turns the service's reply into EnviarLoteRpsResposta XML in resposta.
        /// The batch is converted, serialized, schema-validated and sent with the municipality
        /// code, user and password. The children of the reply's RespostaLoteRps decide the result,
        /// and a protocolo also records two control files that the query methods need. A reply with
        /// no RespostaLoteRps returns without touching resposta.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory BeltaroEnviarLoteRps " + VERSAO);
            int CodigoMunicipio;

            // The municipality comes from the provider address in the batch complement when every
            // link of that chain is present, and otherwise from a fixed default code. This one
            // value is sent with the batch, decides NaturezaOperacao in the conversion and is
            // stored in both control files.
            if (envio.ComplementoLote != null && envio.ComplementoLote.DadosPrestador != null &&
                envio.ComplementoLote.DadosPrestador.Endereco != null)
                CodigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            else
                CodigoMunicipio = 3120904;
            
            //Converte o XML para o formato adequado da prefeitura
            nfse_memory.EnviarLoteRpsEnvio conv = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, CodigoMunicipio);
            
            //Serializa
            System.IO.Stream stm = new System.IO.MemoryStream(512000);
            // The 512000 given to the MemoryStream is only its initial capacity; the stream grows
            // if the serialized batch is larger.
            XmlSerializer xsz = new XmlSerializer(typeof(nfse_memory.EnviarLoteRpsEnvio));
            xsz.Serialize(stm, conv);
            // Serialize leaves the position at the end, so the stream is rewound before its whole
            // content is copied out and decoded as UTF-8.
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xml = Encoding.UTF8.GetString(buf);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // Loading the text into an XmlDocument lets the schema check run on a DOM, and the
            // request then sends the document's OuterXml rather than the raw serializer output.
            XmlDocument docEnvio = new XmlDocument();
            docEnvio.LoadXml(xml);
            // Validation runs before the client is created, so it comes before any network
            // request.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_memory.xsd", docEnvio);
            xml = docEnvio.OuterXml;

            //Instancia o cliente
            LoteRpsServiceClient cliente = new LoteRpsServiceClient();
            cliente.Url = url;
            // The certificate is attached only when the URL starts with lowercase "https"; plain
            // http endpoints are called without it.
            if (url.StartsWith("https"))
                cliente.ClientCertificates.Add(certificado);

            //Chama o método de envio de lotes (Síncrono)
            string retorno = cliente.tm_lote_rps_serviceimportarLoteRPS(xml, CodigoMunicipio.ToString(), envio.Credenciais.Usuario, PegaSenha(envio.Credenciais.Senha));
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            //Lê a resposta
            XmlDocument docResp = new XmlDocument();
            docResp.LoadXml(retorno);
            // The tag is matched by local name in any namespace, and only its first occurrence is
            // used.
            XmlNodeList resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                // Returning here leaves resposta holding whatever the caller passed in, and
                // BeltaroEnviarLoteRpsSincrono then checks that value for a Protocolo tag.
                return;
            }

            // respConv starts with no items. A reply with neither a non-empty erros nor a
            // protocolo child is serialized empty.
            EnviarLoteRpsResposta respConv = new EnviarLoteRpsResposta();
            // Children are handled in document order. A non-empty erros ends the loop, so a
            // protocolo after it is ignored, while an erros that follows a protocolo replaces the
            // protocolo items.
            foreach(XmlNode resp in resps[0].ChildNodes)
            {
                if (resp.LocalName.Equals("erros") && resp.HasChildNodes)
                {
                    Log.WriteLine("erros");
                    ListaMensagemRetorno l = new ListaMensagemRetorno();
                    // One message per child node of erros. Each gets the fixed code E99 and the
                    // child's InnerText.
                    l.MensagemRetorno = new tcMensagemRetorno[resp.ChildNodes.Count];
                    int j = 0;
                    foreach(XmlNode item in resp.ChildNodes)
                    {
                        l.MensagemRetorno[j] = new tcMensagemRetorno();
                        l.MensagemRetorno[j].Codigo = "E99";
                        l.MensagemRetorno[j].Mensagem = item.InnerText;
                        j = j+1;
                    }
                    // Items and ItemsElementName are parallel arrays: the name at each index tells
                    // the serializer which choice element the item at the same index becomes.
                    respConv.Items = new object[1];
                    respConv.ItemsElementName = new ItemsChoiceType3[1];
                    respConv.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                    respConv.Items[0] = l;
                    break;
                }
                else if (resp.LocalName.Equals("avisos"))
                {
                    Log.WriteLine("avisos");
                }
                else if (resp.LocalName.Equals("confirmacao"))
                {
                    Log.WriteLine("confirmacao");
                }
                else if (resp.LocalName.Equals("status"))
                {
                    Log.WriteLine("status: " + resp.InnerText);
                }
                else if (resp.LocalName.Equals("protocolo"))
                {
                    Log.WriteLine("protocolo: " + resp.InnerText);
                    // The success response carries three items in order: the batch number echoed
                    // from the request, the local time of receipt and the protocolo from the
                    // reply.
                    respConv.Items = new object[3];
                    respConv.ItemsElementName = new ItemsChoiceType3[3];
                    respConv.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
                    respConv.Items[0] = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                    respConv.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
                    respConv.Items[1] = DateTime.Now;
                    respConv.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
                    respConv.Items[2] = resp.InnerText;
                    // The controle folder is created here, relative to the working directory,
                    // because CaminhoControle only resolves paths. The query methods expect the
                    // folder to exist already.
                    if (!System.IO.Directory.Exists("controle")) System.IO.Directory.CreateDirectory("controle");
                    // This writes the control file "<cnpj>.<protocolo>", read by
                    // BeltaroConsultarLoteRps in this order: RPS number, series, type,
                    // municipality. Only the first RPS of the batch is recorded.
                    string nome = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + respConv.Items[2];
                    System.IO.StreamWriter f = new System.IO.StreamWriter(CaminhoControle(nome));
                    f.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    f.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    f.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    // The stored code is the resolved CodigoMunicipio, fallback included, so later
                    // queries reuse exactly the code the batch was sent with.
                    f.WriteLine(CodigoMunicipio);
                    f.Close();

                    // This writes a second control file, "<cnpj>.<rps number>.<series>", holding
                    // protocolo and municipality, which BeltaroConsultarNfseRps reads. Numero goes
                    // through long.Parse so "0042" and "42" name the same file.
                    nome = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) +
                        "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    // A StreamWriter opened on an existing name overwrites it, so resending the
                    // same RPS number and series replaces the stored protocolo with the newest
                    // one.
                    f = new System.IO.StreamWriter(CaminhoControle(nome));
                    f.WriteLine(respConv.Items[2]);
                    f.WriteLine(CodigoMunicipio);
                    f.Close();
                }
            }
            //Serializa
            stm = new System.IO.MemoryStream(512000);
            xsz = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            xsz.Serialize(stm, respConv);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            resposta = Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Sends a batch, then polls BeltaroConsultarLoteRps with the new protocolo until the batch
        /// reaches a final state or the attempts run out, and leaves the final query XML in
        /// resposta. When the send response has no protocolo, that response is returned relabelled
        /// as a query response. tentativas is the maximum number of polls and intervalo the pause
        /// in seconds after each unfinished one.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_memory BeltaroEnviarLoteRpsSincrono " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            // The check works on the serialized text. Only a send that reached the protocolo
            // branch produces a Protocolo element, and after an early return the caller's original
            // resposta is what gets checked.
            if (!resposta.Contains("<Protocolo>"))
            {
                // Replacing the name in both the opening and closing tags makes an error or empty
                // send response read as a ConsultarLoteRpsResposta. Its content, such as
                // ListaMensagemRetorno, stays as it was.
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
            }
            else
            {
                // 11 is the length of "<Protocolo>", so a points at the first character of the
                // value and b - a is its length. For "<Protocolo>123</Protocolo>" the value is
                // "123".
                int a = resposta.IndexOf("<Protocolo>") + 11;
                int b = resposta.IndexOf("</Protocolo>");
                string protocolo = resposta.Substring(a, b - a);

                // The query request copies the send request's CPF/CNPJ value, its element name and
                // the municipal registration. BeltaroConsultarLoteRps can then find the control
                // file named from CNPJ plus protocolo that the send wrote.
                BeltaroConsultarLoteRpsEnvio c = new BeltaroConsultarLoteRpsEnvio();
                c.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                c.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                c.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                c.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                c.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
                c.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                c.ConsultarLoteRpsEnvio.Protocolo = protocolo;
                c.Credenciais = envio.Credenciais;

                // Starting at "1" means that with tentativas of zero or less the loop never runs,
                // and the call ends as a batch that was not processed.
                string situacao = "1";
                int i = 0;
                while (i < tentativas)
                {
                    // Each poll overwrites resposta with the latest serialized query result.
                    BeltaroConsultarLoteRps(c, url, certificado, ref resposta);
                    // 10 is the length of "<Situacao>". The situation is read from the
                    // ConsultarLoteRpsResposta text produced by the query.
                    a = resposta.IndexOf("<Situacao>") + 10;
                    Log.WriteLine(a.ToString());
                    b = resposta.IndexOf("</Situacao>");
                    Log.WriteLine(b.ToString());
                    situacao = resposta.Substring(a, b - a);
                    Log.WriteLine("Situacao: " + situacao);
                    // 3 and 4 are the final states set by BeltaroConsultarLoteRps (errors or
                    // notes), so polling stops. 1 and 2 keep polling.
                    if (situacao.Equals("3") || situacao.Equals("4"))
                        break;
                    // The wait follows every non-final result, the last attempt included, so a
                    // batch that never finishes costs tentativas times intervalo seconds plus the
                    // request time.
                    System.Threading.Thread.Sleep(intervalo * 1000);
                    i++;
                }

                // After the loop only 1 or 2 mean unfinished. For example, tentativas 5 and
                // intervalo 3 give at most five polls and 15 seconds of waiting before
                // Rotinas.LoteNaoProcessado is returned.
                if (situacao.Equals("1") || situacao.Equals("2"))
                {
                    resposta = Rotinas.LoteNaoProcessado();
                }
                else
                {
                    // A final state triggers one more query, so resposta holds a freshly fetched
                    // result. When the result has notas, that query also rewrites the NFS-e
                    // control file.
                    BeltaroConsultarLoteRps(c, url, certificado, ref resposta);
                }
            }
        }

        /// <summary>
        /// Accepts dates either as dd/MM/yyyy, detected by a slash at index 2, or in any form
        /// DateTime.Parse understands. The slashed form is rebuilt as yyyy-MM-dd from fixed
        /// positions, so its day and month order does not depend on the current culture, and
        /// anything after the year, such as a time, is dropped. s must have at least three
        /// characters.
        /// </summary>
        private DateTime ConverteData(string s)
        {
            if (s[2] == '/')
                return DateTime.Parse(s.Substring(6, 4) + "-" + s.Substring(3, 2) + "-" + s.Substring(0, 2));
            return DateTime.Parse(s);
        }

        /// <summary>
        /// Fills an InfNfse from a notas document. The RPS identification comes from the caller's
        /// arguments. RPS issue date, NFS-e issue date, number and verification code each come from
        /// the first element with that local name anywhere in the document, and any that is missing
        /// is left unset. tipo must parse as an sbyte.
        /// </summary>
        private void ConverteNfse(XmlDocument docResp, tcInfNfse nfseDest, string numero, string serie, string tipo)
        {
            nfseDest.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = numero;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = serie;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(tipo);
            XmlNodeList listaNfse = docResp.GetElementsByTagName("DataEmissaoRps", "*");
            if (listaNfse != null && listaNfse.Count > 0)
            {
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = ConverteData(listaNfse[0].InnerText);
            }
            // Local names are matched exactly, so this lookup does not pick up DataEmissaoRps
            // elements.
            listaNfse = docResp.GetElementsByTagName("DataEmissao", "*");
            if (listaNfse != null && listaNfse.Count > 0)
            {
                nfseDest.DataEmissao = ConverteData(listaNfse[0].InnerText);
            }

            // Only the first Numero in document order is used. A value longer than four characters
            // loses its first four, so "000100000007" becomes "00000007". BeltaroConsultarNfse
            // drops four characters from inputs longer than eleven, so a twelve-character number
            // on its side leads to the same control file.
            listaNfse = docResp.GetElementsByTagName("Numero", "*");
            if (listaNfse != null && listaNfse.Count > 0)
            {
                nfseDest.Numero = listaNfse[0].InnerText;
                if (nfseDest.Numero.Length > 4)
                {
                    nfseDest.Numero = nfseDest.Numero.Substring(4);
                }
            }

            listaNfse = docResp.GetElementsByTagName("CodigoVerificacao", "*");
            if (listaNfse != null && listaNfse.Count > 0)
            {
                nfseDest.CodigoVerificacao = listaNfse[0].InnerText;
            }
        }

        /// <summary>
        /// Queries a batch by protocolo and maps the result to ConsultarLoteRpsResposta XML in
        /// resposta. RPS number, series, type and municipality come from the control file written
        /// when the batch was sent, and without that file the StreamReader throws
        /// FileNotFoundException. Situacao becomes 2 while the service asks the caller to wait, 3
        /// with error messages and 4 with a converted note. The note also records a control file
        /// keyed by the NFS-e number for BeltaroConsultarNfse.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory BeltaroConsultarLoteRps " + VERSAO);

            string nome = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            // ReadLine returns null for missing lines, so a short file yields null fields here
            // rather than an exception.
            System.IO.StreamReader f = new System.IO.StreamReader(CaminhoControle(nome));
            string numeroRps = f.ReadLine();
            string serieRps = f.ReadLine();
            string tipoRps = f.ReadLine();
            string codigoMunicipio = f.ReadLine();
            f.Close();
            // Values are inserted into the envelope as they are, without XML escaping, so they
            // must be plain text with no < or &. cnpjPrestador is filled from the credential user,
            // not from the Prestador element of the request.
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:loterpswsdl\"><soapenv:Header/><soapenv:Body><urn:tm_lote_rps_service.consultarLoteRPS soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><protocolo xsi:type=\"xsd:string\">" + envio.ConsultarLoteRpsEnvio.Protocolo + "</protocolo><codMunicipio xsi:type=\"xsd:string\">" + codigoMunicipio + "</codMunicipio><cnpjPrestador xsi:type=\"xsd:string\">" + envio.Credenciais.Usuario + "</cnpjPrestador><hashValidador xsi:type=\"xsd:string\">" + PegaSenha(envio.Credenciais.Senha) + "</hashValidador></urn:tm_lote_rps_service.consultarLoteRPS></soapenv:Body></soapenv:Envelope>";
            
            // Only the masked copy is logged; the envelope that is sent keeps the real hash.
            Log.WriteLine("ENVELOPE SOAP\r\n" + OcultaSenha(envelope));

            // Transmite returns the raw response body. Connection failures and HTTP error statuses
            // surface as exceptions that are not caught here.
            string retorno = Transmite(url, certificado, "urn:loterpswsdl#tm_lote_rps_service.importarLoteRPS", envelope);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            //Lê a saída
            XmlDocument docResp = new XmlDocument();
            docResp.LoadXml(retorno);
            // The SOAP reply wraps the actual result as escaped text inside a return element, and
            // the first such element anywhere in the reply is used.
            XmlNodeList resps = docResp.GetElementsByTagName("return", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            
            // The service returns the result as escaped XML inside <return>. Decoding &amp; last
            // keeps a doubly escaped "&amp;lt;" as the literal "&lt;" instead of turning it into
            // "<".
            docResp.LoadXml(resps[0].InnerXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&"));
            // After this load the document holds the service's result, and its RespostaLoteRps may
            // itself contain a second level of escaped XML.
            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            // The second decoding pass acts on the re-serialized RespostaLoteRps and turns any
            // content that was escaped twice into real markup.
            string respO = resps[0].OuterXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");

            // CDATA markers are removed so that their contents are parsed as markup rather than
            // text.
            respO = respO.Replace("<![CDATA[", "").Replace("]]>", "");
            // Every remaining & becomes #, so leftover entities or bare ampersands do not stop
            // LoadXml; "A & B" becomes "A # B". The ISO-8859-1 declaration is removed because a
            // declaration may appear only at the very start of a document.
            respO = respO.Replace("&", "#").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
            
            docResp.LoadXml(respO);

            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }

            // Situacao keeps its default unless a child below sets it, so a reply with only avisos
            // or confirmacao is serialized without an item.
            ConsultarLoteRpsResposta respConv = new ConsultarLoteRpsResposta();
            foreach(XmlNode resp in resps[0].ChildNodes)
            {
                if (resp.LocalName.Equals("erros") && resp.HasChildNodes)
                {
                    Log.WriteLine("erros");
                    ListaMensagemRetorno l = new ListaMensagemRetorno();
                    
                    // The test looks at the whole RespostaLoteRps text, not just this erros node.
                    // Any case-sensitive occurrence of "Aguarde" gives situation 2 with no
                    // messages and stops the loop.
                    if (resps[0].OuterXml.Contains("Aguarde"))
                    {
                        respConv.Situacao = 2;
                        respConv.Item = null;
                        break;
                    }
                    else
                    {
                        // Otherwise the batch is final with errors: one E99 message per child of
                        // erros, after which the loop stops.
                        l.MensagemRetorno = new tcMensagemRetorno[resp.ChildNodes.Count];
                        respConv.Situacao = 3;
                    }

                    int j = 0;
                    foreach(XmlNode item in resp.ChildNodes)
                    {
                        l.MensagemRetorno[j] = new tcMensagemRetorno();
                        l.MensagemRetorno[j].Codigo = "E99";
                        l.MensagemRetorno[j].Mensagem = item.InnerText;
                        j = j+1;
                    }
                    respConv.Item = l;
                    break;
                }
                else if (resp.LocalName.Equals("avisos"))
                {
                    Log.WriteLine("avisos");
                }
                else if (resp.LocalName.Equals("confirmacao"))
                {
                    Log.WriteLine("confirmacao");
                }
                else if (resp.LocalName.Equals("notas"))
                {
                    Log.WriteLine("notas: " + resp.OuterXml);
                    XmlDocument docNota = new XmlDocument();
                    // The notas element is copied into its own document, so the document-wide
                    // searches in ConverteNfse see only its content.
                    docNota.LoadXml(resp.OuterXml);

                    // A single CompNfse is produced, and its RPS identification comes from the
                    // control file, not from the reply.
                    respConv.Situacao = 4;
                    ConsultarLoteRpsRespostaListaNfse listaNfse = new ConsultarLoteRpsRespostaListaNfse();
                    listaNfse.CompNfse = new tcCompNfse[1];
                    listaNfse.CompNfse[0] = new tcCompNfse();
                    listaNfse.CompNfse[0].Nfse = new tcNfse();
                    listaNfse.CompNfse[0].Nfse.InfNfse = new tcInfNfse();
                    ConverteNfse(docNota, listaNfse.CompNfse[0].Nfse.InfNfse, numeroRps, serieRps, tipoRps);
                    respConv.Item = listaNfse;
                    // This writes the third kind of control file, named "<cnpj>.<nfse number>",
                    // which BeltaroConsultarNfse reads back. The field order (RPS number, series,
                    // type, protocolo, municipality) must match that reader. long.Parse drops
                    // leading zeros, e.g. "00000123" becomes "123".
                    nome = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(listaNfse.CompNfse[0].Nfse.InfNfse.Numero);
                    System.IO.StreamWriter w = new System.IO.StreamWriter(CaminhoControle(nome));
                    w.WriteLine(numeroRps);
                    w.WriteLine(serieRps);
                    w.WriteLine(tipoRps);
                    w.WriteLine(envio.ConsultarLoteRpsEnvio.Protocolo);
                    w.WriteLine(codigoMunicipio);
                    w.Close();
                }
            }

            //Serializa
            System.IO.Stream stm = new System.IO.MemoryStream(512000);
            // BeltaroEnviarLoteRpsSincrono reads Situacao back out of this serialized text, so the
            // element name must stay as the serializer writes it.
            XmlSerializer xsz = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
            xsz.Serialize(stm, respConv);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            resposta = Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Cancellation is not offered for this service. resposta is set to the reply from
        /// Rotinas.OperacaoNaoImplementada, and no request is made.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        /// <summary>
        /// Looks up an NFS-e by the first number of the requested range. That number selects the
        /// control file written by BeltaroConsultarLoteRps, which supplies the RPS data, protocolo
        /// and municipality. The service is then queried by protocolo with the same envelope shape
        /// as a batch query, and the result becomes ConsultarNfseRpsResposta XML. NumeroNfseFinal
        /// is not read.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory BeltaroConsultarNfse " + VERSAO);
            string num = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            // An input longer than eleven characters after trimming loses its first four
            // characters, so "000100000007" gives "00000007". long.Parse then drops the leading
            // zeros and gives 7, the same key BeltaroConsultarLoteRps wrote.
            if (num.Trim().Length > 11) num = num.Substring(4);
            string nome = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(num);
            
            System.IO.StreamReader f = new System.IO.StreamReader(CaminhoControle(nome));
            string numeroRps = f.ReadLine();
            string serieRps = f.ReadLine();
            string tipoRps = f.ReadLine();
            string protocolo = f.ReadLine();
            string codigoMunicipio = f.ReadLine();
            f.Close();
            // The envelope matches the batch query, with protocolo taken from the control file
            // instead of from the request.
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:loterpswsdl\"><soapenv:Header/><soapenv:Body><urn:tm_lote_rps_service.consultarLoteRPS soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><protocolo xsi:type=\"xsd:string\">" + protocolo + "</protocolo><codMunicipio xsi:type=\"xsd:string\">" + codigoMunicipio + "</codMunicipio><cnpjPrestador xsi:type=\"xsd:string\">" + envio.Credenciais.Usuario + "</cnpjPrestador><hashValidador xsi:type=\"xsd:string\">" + PegaSenha(envio.Credenciais.Senha) + "</hashValidador></urn:tm_lote_rps_service.consultarLoteRPS></soapenv:Body></soapenv:Envelope>";
            
            Log.WriteLine("ENVELOPE SOAP\r\n" + OcultaSenha(envelope));

            string retorno = Transmite(url, certificado, "urn:loterpswsdl#tm_lote_rps_service.importarLoteRPS", envelope);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            //Lê a saída
            XmlDocument docResp = new XmlDocument();
            docResp.LoadXml(retorno);
            XmlNodeList resps = docResp.GetElementsByTagName("return", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            
            // The reply is unwrapped with the same two-pass entity decoding, CDATA removal and
            // ampersand replacement as in BeltaroConsultarLoteRps.
            docResp.LoadXml(resps[0].InnerXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&"));
            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            string respO = resps[0].OuterXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");

            respO = respO.Replace("<![CDATA[", "").Replace("]]>", "");
            respO = respO.Replace("&", "#").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
            
            docResp.LoadXml(respO);

            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }

            ConsultarNfseRpsResposta respConv = new ConsultarNfseRpsResposta();
            // Unlike the batch query, erros neither ends the loop nor checks for a waiting
            // message. When several recognised children exist, the last erros or notas in document
            // order supplies Item.
            foreach(XmlNode resp in resps[0].ChildNodes)
            {
                if (resp.LocalName.Equals("erros") && resp.HasChildNodes)
                {
                    Log.WriteLine("erros");
                    ListaMensagemRetorno l = new ListaMensagemRetorno();
                    l.MensagemRetorno = new tcMensagemRetorno[resp.ChildNodes.Count];
                    int j = 0;
                    foreach(XmlNode item in resp.ChildNodes)
                    {
                        l.MensagemRetorno[j] = new tcMensagemRetorno();
                        l.MensagemRetorno[j].Codigo = "E99";
                        l.MensagemRetorno[j].Mensagem = item.InnerText;
                        j = j+1;
                    }
                    respConv.Item = l;
                }
                else if (resp.LocalName.Equals("avisos"))
                {
                    Log.WriteLine("avisos");
                }
                else if (resp.LocalName.Equals("confirmacao"))
                {
                    Log.WriteLine("confirmacao");
                }
                else if (resp.LocalName.Equals("notas"))
                {
                    Log.WriteLine("notas: " + resp.OuterXml);
                    XmlDocument docNota = new XmlDocument();
                    docNota.LoadXml(resp.OuterXml);
                    Log.WriteLine(docNota.OuterXml);

                    tcCompNfse compNota = new tcCompNfse();
                    compNota.Nfse = new tcNfse();
                    compNota.Nfse.InfNfse = new tcInfNfse();
                    // RPS number, series and type come from the control file, not from the reply.
                    ConverteNfse(docNota, compNota.Nfse.InfNfse, numeroRps, serieRps, tipoRps);
                    respConv.Item = compNota;
                }
            }

            //Serializa
            System.IO.Stream stm = new System.IO.MemoryStream(512000);
            XmlSerializer xsz = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
            xsz.Serialize(stm, respConv);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            resposta = Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Looks up an NFS-e by RPS number and series. The control file written at send time gives
        /// the protocolo and municipality, and the service is queried by protocolo. Any note found
        /// is returned with the RPS identification taken from the request itself. An RPS that was
        /// not the first of a batch sent through BeltaroEnviarLoteRps has no such file, and opening
        /// it throws FileNotFoundException.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_memory BeltaroConsultarNfseRps " + VERSAO);
            
            // The key must be built as in BeltaroEnviarLoteRps, with the number through
            // long.Parse, or the control file will not be found.
            string nome = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero) +
                        "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            System.IO.StreamReader f = new System.IO.StreamReader(CaminhoControle(nome));
            string protocolo = f.ReadLine();
            string codigoMunicipio = f.ReadLine();
            f.Close();
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:loterpswsdl\"><soapenv:Header/><soapenv:Body><urn:tm_lote_rps_service.consultarLoteRPS soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><protocolo xsi:type=\"xsd:string\">" + protocolo + "</protocolo><codMunicipio xsi:type=\"xsd:string\">" + codigoMunicipio + "</codMunicipio><cnpjPrestador xsi:type=\"xsd:string\">" + envio.Credenciais.Usuario + "</cnpjPrestador><hashValidador xsi:type=\"xsd:string\">" + PegaSenha(envio.Credenciais.Senha) + "</hashValidador></urn:tm_lote_rps_service.consultarLoteRPS></soapenv:Body></soapenv:Envelope>";
            
            // Only the masked copy of the envelope is logged.
            Log.WriteLine("ENVELOPE SOAP\r\n" + OcultaSenha(envelope));

            string retorno = Transmite(url, certificado, "urn:loterpswsdl#tm_lote_rps_service.importarLoteRPS", envelope);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            //Lê a saída
            XmlDocument docResp = new XmlDocument();
            docResp.LoadXml(retorno);
            XmlNodeList resps = docResp.GetElementsByTagName("return", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            
            // The return element's content goes through the same decoding and cleanup sequence
            // used by the other two queries before RespostaLoteRps is read.
            docResp.LoadXml(resps[0].InnerXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&"));
            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }
            string respO = resps[0].OuterXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");

            respO = respO.Replace("<![CDATA[", "").Replace("]]>", "");
            respO = respO.Replace("&", "#").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
            
            docResp.LoadXml(respO);

            resps = docResp.GetElementsByTagName("RespostaLoteRps", "*");
            if (resps == null || resps.Count == 0)
            {
                return;
            }

            ConsultarNfseRpsResposta respConv = new ConsultarNfseRpsResposta();
            // As in BeltaroConsultarNfse, the loop runs over every child, and the last erros or
            // notas decides Item.
            foreach(XmlNode resp in resps[0].ChildNodes)
            {
                if (resp.LocalName.Equals("erros") && resp.HasChildNodes)
                {
                    Log.WriteLine("erros");
                    ListaMensagemRetorno l = new ListaMensagemRetorno();
                    l.MensagemRetorno = new tcMensagemRetorno[resp.ChildNodes.Count];
                    int j = 0;
                    foreach(XmlNode item in resp.ChildNodes)
                    {
                        l.MensagemRetorno[j] = new tcMensagemRetorno();
                        l.MensagemRetorno[j].Codigo = "E99";
                        l.MensagemRetorno[j].Mensagem = item.InnerText;
                        j = j+1;
                    }
                    respConv.Item = l;
                }
                else if (resp.LocalName.Equals("avisos"))
                {
                    Log.WriteLine("avisos");
                }
                else if (resp.LocalName.Equals("confirmacao"))
                {
                    Log.WriteLine("confirmacao");
                }
                else if (resp.LocalName.Equals("notas"))
                {
                    Log.WriteLine("notas: " + resp.OuterXml);
                    XmlDocument docNota = new XmlDocument();
                    docNota.LoadXml(resp.OuterXml);
                    Log.WriteLine(docNota.OuterXml);

                    tcCompNfse compNota = new tcCompNfse();
                    compNota.Nfse = new tcNfse();
                    compNota.Nfse.InfNfse = new tcInfNfse();
                    // Tipo is turned into text here and parsed back to sbyte inside ConverteNfse.
                    ConverteNfse(docNota, compNota.Nfse.InfNfse, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo.ToString());
                    respConv.Item = compNota;
                }
            }

            //Serializa
            System.IO.Stream stm = new System.IO.MemoryStream(512000);
            XmlSerializer xsz = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
            xsz.Serialize(stm, respConv);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            resposta = Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Builds the service's batch type from the common one, field by field. The batch gets
        /// version 1 and the resolved municipality. Each RPS is converted with its identification,
        /// date, flags, values, service, provider and taker, and IntermediarioServico is always
        /// left null. Optional taker parts are copied only when present, while the service, values
        /// and provider blocks are read directly and must exist.
        /// </summary>
        private nfse_memory.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, int CodigoMunicipio)
        {
            nfse_memory.EnviarLoteRpsEnvio conv = new nfse_memory.EnviarLoteRpsEnvio();
            conv.LoteRps = new nfse_memory.EnviarLoteRpsEnvioLoteRps();
            conv.LoteRps.versao = 1;
            conv.LoteRps.codMunicipio = CodigoMunicipio;
            // An Id of the form prefix:value keeps only the text after the first colon, so
            // "lote:15" gives "15"; text after a second colon is dropped.
            if (orig.LoteRps.Id.Contains(":"))
            {
                string[] partes = orig.LoteRps.Id.Split(':');
                conv.LoteRps.Id = partes[1];
            }
            else
                conv.LoteRps.Id = orig.LoteRps.Id;
            conv.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            conv.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            Log.WriteLine("cnpj:" + conv.LoteRps.Cnpj);
            conv.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            conv.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps.ToString();
            // The array is sized from QuantidadeRps rather than ListaRps, so the loop reads
            // exactly that many RPS and needs ListaRps to hold at least that many entries.
            conv.LoteRps.ListaRps = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRps[orig.LoteRps.QuantidadeRps];
            for (int i = 0; i < orig.LoteRps.QuantidadeRps;i++) {
                conv.LoteRps.ListaRps[i] = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRps();
                conv.LoteRps.ListaRps[i].InfRps = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRps();
                nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRps destRps = conv.LoteRps.ListaRps[i].InfRps;
                tcInfRps origRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico origNota = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destRps.Servico = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico();
                nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico destServ = destRps.Servico;
                tcDadosServico origServ = origNota.Servico;
                // The RPS Id is reduced the same way and must then parse as an int, so "rps:7"
                // gives 7.
                if (origRps.Id.Contains(":"))
                {
                    string[] partes = origRps.Id.Split(':');
                    destRps.Id = int.Parse(partes[1]);
                }
                else
                    destRps.Id = int.Parse(origRps.Id);
                destRps.IdentificacaoRps = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo.ToString();
                destRps.DataEmissao = origRps.DataEmissao;
                // Item1 is chosen when the service's municipality equals the batch's, and Item2
                // otherwise.
                if (origNota.Servico.CodigoMunicipio == CodigoMunicipio)
                    destRps.NaturezaOperacao = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao.Item1;
                else
                    destRps.NaturezaOperacao = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao.Item2;
                // Only a status of 1 maps to Item1; every other value becomes Item2. IssRetido
                // below follows the same rule.
                if (origRps.Status == 1)
                    destRps.Status = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus.Item1;
                else
                    destRps.Status = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus.Item2;
                destServ.Valores = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores();
                nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores destVal = destServ.Valores;
                tcValoresDeclaracaoServico origVal = origServ.Valores;
                //Transformações de valor permitidos pela prefeitura
                destVal.ValorServicos = decimal.Parse(origVal.ValorServicos.ToString("########0.00").Replace(".",","));
                destVal.ValorDeducoes = decimal.Parse(origVal.ValorDeducoes.ToString("########0.00").Replace(".",","));
                destVal.ValorPis = decimal.Parse(origVal.ValorPis.ToString("########0.00").Replace(".",","));
                destVal.ValorCofins = decimal.Parse(origVal.ValorCofins.ToString("########0.00").Replace(".",","));
                destVal.ValorInss = decimal.Parse(origVal.ValorInss.ToString("########0.00").Replace(".",","));
                destVal.ValorIr = decimal.Parse(origVal.ValorIr.ToString("########0.00").Replace(".",","));
                destVal.ValorCsll = decimal.Parse(origVal.ValorCsll.ToString("########0.00").Replace(".",","));
                if (origServ.IssRetido == 1)
                    destServ.Valores.IssRetido = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido.Item1;
                else
                    destServ.Valores.IssRetido = nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido.Item2;
                destVal.ValorIss = decimal.Parse(origVal.ValorIss.ToString("########0.00").Replace(".",","));
                destVal.OutrasRetencoes = decimal.Parse(origVal.OutrasRetencoes.ToString("########0.00").Replace(".",","));
                // Aliquota uses the shorter pattern #0.00, which still keeps every integer digit,
                // so it differs from the others only in the pattern text.
                destVal.Aliquota = decimal.Parse(origVal.Aliquota.ToString("#0.00").Replace(".",","));
                destVal.DescontoCondicionado = decimal.Parse(origVal.DescontoCondicionado.ToString("########0.00").Replace(".",","));
                destVal.DescontoIncondicionado = decimal.Parse(origVal.DescontoIncondicionado.ToString("########0.00").Replace(".",","));
                // CodigoCnae is sent as its text form.
                destServ.CodigoCnae = origServ.CodigoCnae.ToString();
                destServ.CodigoTributacaoMunicipio = origServ.CodigoTributacaoMunicipio;
                destServ.Discriminacao = origServ.Discriminacao;
                destServ.CodigoMunicipio = origServ.CodigoMunicipio;
                destRps.Prestador = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador();
                destRps.Prestador.Cnpj = origNota.Prestador.CpfCnpj.Item;
                destRps.Prestador.InscricaoMunicipal = origNota.Prestador.InscricaoMunicipal;
                destRps.Tomador = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador();
                nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador destTom = destRps.Tomador;
                tcDadosTomador origTom = origNota.Tomador;
                // Identification, address and contact of the taker are each copied only when
                // present, while RazaoSocial is copied in every case.
                if (origTom.IdentificacaoTomador != null)
                {
                    destTom.IdentificacaoTomador = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador();
                    if (origTom.IdentificacaoTomador.CpfCnpj != null)
                    {
                        destTom.IdentificacaoTomador.CpfCnpj = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj();
                        // Whether the source holds a CPF or a CNPJ, the value goes into the Cnpj
                        // field.
                        destTom.IdentificacaoTomador.CpfCnpj.Cnpj = origTom.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    destTom.IdentificacaoTomador.InscricaoMunicipal = origTom.IdentificacaoTomador.InscricaoMunicipal;
                }
                destTom.RazaoSocial = origTom.RazaoSocial;
                if (origTom.Endereco != null)
                {
                    destTom.Endereco = new nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco();
                    destTom.Endereco.Endereco = origTom.Endereco.Endereco;
                    destTom.Endereco.Numero = origTom.Endereco.Numero;
                    if (origTom.Endereco.Complemento != null)
                    {
                        // Accents are mapped first so that letters such as ç and ã survive as c
                        // and a. TiraCaracterEspecial then keeps only ASCII letters and digits, so
                        // "Sala 3º andar" becomes "Sala3andar".
                        string complemento = RetiraAcento(origTom.Endereco.Complemento);
                        destTom.Endereco.Complemento = TiraCaracterEspecial(complemento).Replace(" ", "");
                    }
                    destTom.Endereco.Bairro = origTom.Endereco.Bairro;
                    destTom.Endereco.CodigoMunicipioSpecified = origTom.Endereco.CodigoMunicipioSpecified;
                    destTom.Endereco.CodigoMunicipio = origTom.Endereco.CodigoMunicipio;
                    // ConverteUf needs a non-null UF, and codes outside its list map to MG.
                    destTom.Endereco.Uf = ConverteUf(origTom.Endereco.Uf); 
                    destTom.Endereco.Cep = origTom.Endereco.Cep;
                }
                if (origTom.Contato != null)
                {
                    destTom.Email = origTom.Contato.Email;
                    destTom.Telefone = origTom.Contato.Telefone;
                }
                // A missing or empty phone or e-mail is sent as a single space, so both elements
                // carry a value even when Contato is absent.
                if (destTom.Telefone == null || destTom.Telefone == "" )
                {
                    destTom.Telefone = " ";
                }
                if (destTom.Email == null || destTom.Email == "")
                {
                    destTom.Email = " ";
                }
                destRps.IntermediarioServico = null;
            }
            return conv;
        }

        /// <summary>
        /// Maps a two-letter state code to the schema enum by exact, case-sensitive comparison, so
        /// "sp" or " SP" falls through to MG like any unlisted code.
        /// </summary>
        private nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF ConverteUf(string uf)
        {
            if (uf.Equals("AC"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AC;
            else if (uf.Equals("AL"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AL;
            else if (uf.Equals("AP"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AP;
            else if (uf.Equals("AM"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.AM;
            else if (uf.Equals("BA"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.BA;
            else if (uf.Equals("CE"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.CE;
            else if (uf.Equals("DF"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.DF;
            else if (uf.Equals("ES"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.ES;
            else if (uf.Equals("GO"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.GO;
            else if (uf.Equals("MA"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.MA;
            else if (uf.Equals("MT"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.MT;
            else if (uf.Equals("MS"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.MS;
            else if (uf.Equals("PA"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.PA;
            else if (uf.Equals("PB"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.PB;
            else if (uf.Equals("PR"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.PR;
            else if (uf.Equals("PE"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.PE;
            else if (uf.Equals("PI"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.PI;
            else if (uf.Equals("RJ"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.RJ;
            else if (uf.Equals("RN"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.RN;
            else if (uf.Equals("RS"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.RS;
            else if (uf.Equals("RO"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.RO;
            else if (uf.Equals("RR"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.RR;
            else if (uf.Equals("SC"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.SC;
            else if (uf.Equals("SP"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.SP;
            else if (uf.Equals("SE"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.SE;
            else if (uf.Equals("TO"))
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.TO;
            // UF do tipo MG ou padrão:
            else
                return nfse_memory.EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF.MG;
        }

        /// <summary>
        /// Posts a SOAP 1.1 envelope to url and returns the whole response body as text. The body
        /// is encoded as UTF-8 and its byte count sets ContentLength, which must match what is
        /// written. The certificate is attached only for https URLs, checked without regard to
        /// case. Other request settings keep the HttpWebRequest defaults, and connection failures
        /// or HTTP error statuses propagate to the caller.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string soapAction, string soap)
        {
            // Monta a requisição
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            if (url.ToLower().StartsWith("https"))
            {
                req.ClientCertificates.Add(certificado);
            }
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 expects the SOAPAction value in double quotes, so the action is wrapped in
            // them.
            req.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
            
            UTF8Encoding encoding = new UTF8Encoding();
            // GetBytes adds no byte-order mark, so the byte count equals the encoded envelope
            // alone.
            byte[] data = encoding.GetBytes(soap);
            req.ContentLength = data.Length;
            System.IO.Stream stream = req.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();

            // Obtém a resposta
            WebResponse response = req.GetResponse();
            // The body is decoded as UTF-8 unless it starts with a byte-order mark; the charset in
            // the response's Content-Type is not consulted.
            System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream());
            string ret = sr.ReadToEnd();
            sr.Close();

            return ret;
        }

        /// <summary>
        /// Replaces accented vowels and cedillas, upper and lower case, with their plain ASCII
        /// letters and copies every other character unchanged, so "Ação" becomes "Acao". Characters
        /// outside the table, such as ñ or º, pass through as they are.
        /// </summary>
        private string RetiraAcento(string valor)
        {
            string resultado = string.Empty;
            foreach(var elemento in valor)
            {
                switch (elemento)
                {
                    case 'à':
                    case 'á':
                    case 'â':
                    case 'ã':
                    case 'ä':
                        resultado += "a";
                        break;
                       
                    case 'è':
                    case 'é':
                    case 'ê':
                    case 'ë':
                        resultado += "e";
                        break;
                        
                    case 'ì':
                    case 'í':
                    case 'î':
                    case 'ï':
                        resultado += "i";
                        break;
                        
                    case 'ò':
                    case 'ó':
                    case 'ô':
                    case 'õ':
                    case 'ö':
                        resultado += "o";
                        break;
                        
                    case 'ù':
                    case 'ú':
                    case 'û':
                    case 'ü':
                        resultado += "u";
                        break;
                        
                    case 'ç':
                        resultado += "c";
                        break;
                        
                    case 'À':
                    case 'Á':
                    case 'Â':
                    case 'Ã':
                    case 'Ä':
                        resultado += "A";
                        break;
                        
                    case 'È':
                    case 'É':
                    case 'Ê':
                    case 'Ë':
                        resultado += "E";
                        break;
                        
                    case 'Ì':
                    case 'Í':
                    case 'Î':
                    case 'Ï':
                        resultado += "I";
                        break;
                        
                    case 'Ò':
                    case 'Ó':
                    case 'Ô':
                    case 'Õ':
                    case 'Ö':
                        resultado += "O";
                        break;
                        
                    case 'Ù':
                    case 'Ú':
                    case 'Û':
                    case 'Ü':
                        resultado += "U";
                        break;
                        
                    case 'Ç':
                        resultado += "C";
                        break;
                    // Any character without a case above is appended as it is.
                    default:
                        resultado += elemento;
                        break;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Keeps only characters that are ASCII letters or digits, testing each one separately
        /// against the pattern. Spaces, punctuation and any accented letter still present are
        /// dropped, and an empty input or one made only of such characters returns an empty string.
        /// </summary>
        private string TiraCaracterEspecial(string valor)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var elemento in valor)
                if (System.Text.RegularExpressions.Regex.IsMatch(elemento.ToString(), "^[a-zA-Z0-9]+$"))
                    sb.Append(elemento);

            return sb.ToString();
        }
    }
}

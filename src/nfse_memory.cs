/*
 * XmlSerializer maps these classes and enums to the municipal lot XML. EnviarLoteRpsEnvio holds
 * one LoteRps, whose ListaRps holds Rps entries, and each Rps has one InfRps that nests the
 * identification, service values, provider and taker. Public fields become child elements named
 * after the field, in declaration order. Fields marked XmlAttribute become attributes of their
 * parent, and XmlIgnore fields are never written. Enums are written by their XmlEnum text, so
 * Item1 is written "1", and the UF enum writes its member names.
 */
using System;
using System.Xml.Serialization;

// The municipal service's lot layout, serialized to the schema nfse_memory.xsd (no target
// namespace). Only the members that the plug-in fills are here.
namespace nfse_memory
{
    public class EnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvioLoteRps LoteRps;
    }

    public class EnviarLoteRpsEnvioLoteRps
    {
        /// <summary>
        /// versao, codMunicipio and Id are attributes of LoteRps. The two ints are value types, so
        /// they are always written, as 0 when unset.
        /// </summary>
        [XmlAttribute]
        public int versao;
        [XmlAttribute]
        public int codMunicipio;
        [XmlAttribute]
        public string Id;
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// These types don't keep QuantidadeRps equal to the length of ListaRps, so whoever fills
        /// the lot must set both.
        /// </summary>
        public string QuantidadeRps;
        /// <summary>
        /// This writes a &lt;ListaRps&gt; wrapper with one &lt;Rps&gt; per entry. With IsNullable
        /// false, a null entry is skipped instead of being written with xsi:nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public EnviarLoteRpsEnvioLoteRpsRps[] ListaRps;
    }

    public class EnviarLoteRpsEnvioLoteRpsRps
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRps InfRps;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRps
    {
        /// <summary>
        /// Here Id is an int attribute, unlike the string Id of LoteRps.
        /// </summary>
        [XmlAttribute]
        public int Id;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType date writes only yyyy-MM-dd, so any time of day in the value is dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        /// <summary>
        /// NaturezaOperacao and Status are value types and are always written. When left unset they
        /// hold Item1 and appear as "1".
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao NaturezaOperacao;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus Status;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico Servico;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador Prestador;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador Tomador;
        /// <summary>
        /// When this field is null, XmlSerializer leaves the element out.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsIntermediarioServico IntermediarioServico;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public string Tipo;
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsNaturezaOperacao
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsStatus
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsServico
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores Valores;
        public string CodigoCnae;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// The int is always written, as 0 when unset, because this class has no Specified flag,
        /// unlike the taker's address.
        /// </summary>
        public int CodigoMunicipio;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValores
    {
        /// <summary>
        /// XmlSerializer writes decimals with XmlConvert, which ignores culture, so 1234.5 is
        /// written "1234.5" even under pt-BR. Fields left at zero are still written.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        /// <summary>
        /// Field order is element order, so IssRetido comes out between ValorCsll and ValorIss.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido IssRetido;
        public decimal ValorIss;
        public decimal OutrasRetencoes;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsServicoValoresIssRetido
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomador
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco Endereco;
        public string Telefone;
        public string Email;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomador
    {
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorIdentificacaoTomadorCpfCnpj
    {
        public string Cnpj;
    }

    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// XmlSerializer writes CodigoMunicipio only while this is true, and sets it to true when
        /// the element is present on reading.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        /// <summary>
        /// UF has no XmlEnum text, so the member name itself, such as SP, is written.
        /// </summary>
        public EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF Uf;
        public string Cep;
    }

    public enum EnviarLoteRpsEnvioLoteRpsRpsInfRpsTomadorEnderecoUF
    {
        AC, AL, AP, AM, BA, CE, DF, ES, GO, MA, MT, MS, MG, PA, PB, PR, PE, PI, RJ, RN, RS, RO, RR, SC, SP, SE, TO,
    }

    /// <summary>Intermediary data; the plug-in never sends it.</summary>
    public class EnviarLoteRpsEnvioLoteRpsRpsInfRpsIntermediarioServico
    {
    }
}

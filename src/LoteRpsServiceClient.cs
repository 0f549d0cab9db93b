using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace plugins
{
    /// <summary>
    /// SOAP proxy of the municipal lot service (rpc/encoded, namespace urn:loterpswsdl): the
    /// lot import call, in the same form as the consult envelope that plugin_memory builds.
    /// </summary>
    [WebServiceBinding(Name = "loterpswsdlBinding", Namespace = "urn:loterpswsdl")]
    public class LoteRpsServiceClient : SoapHttpClientProtocol
    {
        [SoapRpcMethod("urn:loterpswsdl#tm_lote_rps_service.importarLoteRPS",
            RequestElementName = "tm_lote_rps_service.importarLoteRPS", RequestNamespace = "urn:loterpswsdl",
            ResponseElementName = "tm_lote_rps_service.importarLoteRPSResponse", ResponseNamespace = "urn:loterpswsdl",
            Use = SoapBindingUse.Encoded)]
        [return: SoapElement("return")]
        public string tm_lote_rps_serviceimportarLoteRPS(string xml, string codMunicipio, string cnpjPrestador, string hashValidador)
        {
            object[] resultado = Invoke("tm_lote_rps_serviceimportarLoteRPS", new object[] { xml, codMunicipio, cnpjPrestador, hashValidador });
            return (string)resultado[0];
        }
    }
}

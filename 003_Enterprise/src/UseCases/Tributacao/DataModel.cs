/*
 * Declares plain data records for the tax use case: two address shapes with identical members, and
 * a record that pairs an access key and product code with item numbers.
 */
using System.Data.SqlClient;
using Enterprise.Utils;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.Security;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics.Contracts;

namespace Enterprise.UseCases.Tributacao
{
    /// <summary>
    /// Equality compares every property by value, though the setters leave instances mutable.
    /// </summary>
    public record EnderecoParaTributosNFCEOutput() 
    { 
        public string UF { get; set; }
        public int CidadeOid { get; set; }
        public int CodigoIBGEDoMunicipio { get; set; }
        public string TipoLocal { get; set; }
    }
    /// <summary>
    /// Same members as the record above but a distinct type, so the two never compare equal.
    /// </summary>
    public record EnderecoParaTributosOutput() { 
        public string UF { get; set; }
        public int CidadeOid { get; set; }
        public int CodigoIBGEDoMunicipio { get; set; }
        public string TipoLocal { get; set; }
    }

    public record ReferenciaLigacaoNFE_NFCE()
    {
        public string ChaveAcesso { get; set; }
        public string CodPro { get; set; }
        /// <summary>
        /// ItemNFCE is a string while ItemNFE is an int, so matching the two needs a conversion.
        /// </summary>
        public string ItemNFCE { get; set; }
        public int ItemNFE { get; set; }
    }
}

/*
 * Declares the filter and result records for listing TpO entries. The input carries hierarchy,
 * name, code and Oid, and the output returns hierarchy number, name, code and Oid.
 */
using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Logging;
using System.Data.Common;

namespace Enterprise.UseCases.TPO
{
    public record ListarTPOInput
    {
        public string Hierarquia { get; set; }
        public string Nome { get; set; }
        public string Codigo { get; set; }
        public Int32 Oid { get; set; }
    }

    public record ListarTPOOutput
    {
        public string HierarquiaNumero { get; set; }
        public string Nome { get; set; }
        public string Codigo { get; set; }
        public Int32 Oid { get; set; }
    }

}

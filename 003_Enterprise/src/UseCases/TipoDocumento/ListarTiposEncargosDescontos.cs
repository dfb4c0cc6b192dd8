/*
 * Lists document types of categories 2330 and 2337, each with its treatment name and a text that
 * describes how its value is calculated. Executar hands the validation step and the processing
 * step to a shared runner as delegates. The validation pipeline checks the input and its category.
 * The processing step builds and runs one SQL query, and the column aliases of that query match
 * the property names of the output record.
 */
using Enterprise.DB;
using Enterprise.Validacoes;
using GalraRo.Core;
using System.Data.Common;

namespace Enterprise.UseCases.TipoDocumento
{
    public class ListarTiposEncargosDescontos
    {
        public ResultadoOperacao<List<ListarTiposEncargosDescontosOutput>> Executar(ListarTiposEncargosDescontosInput input, EnterpriseDBContext dbContext)
        {
            return Utils.ExecutarParaObterResultadoOperacao.Executar(input, _ => _ExecutarValidacoes(input, dbContext), _ => _ProcessarAposValidacoes(input, dbContext));
        }

        private ResultadoValidacao<bool> _ExecutarValidacoes(ListarTiposEncargosDescontosInput input, EnterpriseDBContext dbContext)
        {
            // Only 2337, 2330, 0 and 7 pass as categories: the two larger values select one
            // category each, while 0 and 7 later select both.
            return new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => input.CategoriaSuperiorOid.IsIn(2337, 2330, 0, 7), "CategoriaSuperiorOid é inválido.")
                .Executar();
        }

        public List<ListarTiposEncargosDescontosOutput> _ProcessarAposValidacoes(ListarTiposEncargosDescontosInput input, EnterpriseDBContext dbContext)
        {
            var sql = new SqlTextBuilder();
            // The CASE labels rows with RSUPER 2330 as Encargo and every other returned row as
            // Desconto, which only ever means 2337 because of the filter below.
            sql.Adicionar("SELECT T.Oid, (CASE WHEN T.RSUPER = 2330 THEN 'Encargo' ELSE 'Desconto' END) Tipo, ")
                .Adicionar("T.Nome, I.NOME Tratamento, T.RTRATAMENTO TratamentoOid, T.RSUPER CategoriaSuperiorOid, F.Calculo ")
                .Adicionar("FROM TIPODEDOCUMENTO_R T ")
                .Adicionar(" JOIN ITEM I ON I.OID = T.RTRATAMENTO ")
                .Adicionar(" OUTER APPLY (SELECT CASE WHEN T.RSUPER = 2330 AND T.RTRATAMENTO = 30317 THEN 'É o próprio valor de encargo definido no documento mesmo se for pago antes do vencimento.' ")
                .Adicionar("                          WHEN T.RSUPER = 2330 AND T.RTRATAMENTO = 2333 THEN 'É o próprio valor de encargo definido no documento' ")
                .Adicionar("                          WHEN T.RSUPER = 2330 AND T.RTRATAMENTO = 2335 THEN '(ValorDocumento * PercentualEncargo / 100 )' ")
                .Adicionar("                          WHEN T.RSUPER = 2330 AND T.RTRATAMENTO = 2334 THEN '( ValorEncargo * ( N° dias atraso ) )' ")
                .Adicionar("                          WHEN T.RSUPER = 2330 AND T.RTRATAMENTO = 2336 THEN '( ( (ValorDocumento * PercentualEncargo / 100 ) / 30 ) * ( N° dias atraso ) )' ")
                .Adicionar("                          WHEN T.RSUPER = 2337 AND T.RTRATAMENTO = 2333 THEN 'É o próprio valor de desconto definido no documento' ")
                .Adicionar("                          WHEN T.RSUPER = 2337 AND T.RTRATAMENTO = 2335 THEN '(ValorDocumento * PercentualDesconto / 100 )' ")
                .Adicionar("                          WHEN T.RSUPER = 2337 AND T.RTRATAMENTO = 2334 THEN '( ValorDesconto * ( DataValidade - DataPagamento + 1 ) )' ")
                .Adicionar("                          WHEN T.RSUPER = 2337 AND T.RTRATAMENTO = 2336 THEN '( ( (ValorDocumento * PercentualDesconto / 100 ) / 30 ) * ( DataValidade - DataPagamento + 1 ) )' ")
                .Adicionar("                          ELSE '' END AS Calculo) F ")
                .Adicionar("WHERE T.OID > 7 ");

            // For example, input 2337 goes through AdicionarAndCondicaoOID and keeps only RSUPER
            // 2337, while input 0 or 7 takes the else branch and keeps both categories.
            if (input.CategoriaSuperiorOid > 7)
            {
                sql.AdicionarAndCondicaoOID($"T.RSUPER", input.CategoriaSuperiorOid);
            }
            else
            {
                sql.Adicionar($"AND T.RSUPER IN (2330, 2337) ");
            }
            // The descending RSUPER sort puts the 2337 rows before the 2330 rows, and each group
            // is sorted by name.
            sql.Adicionar($"ORDER BY T.RSUPER DESC, T.NOME ");

            var list = sql.BuscarDados<ListarTiposEncargosDescontosOutput>(dbContext, false, false);

            return list;
        }

    }

    public record ListarTiposEncargosDescontosInput
    {
        /// <summary>
        /// The default of 0 means that a new input with no category set lists both categories.
        /// </summary>
        public int CategoriaSuperiorOid { get; set; } = 0;
    }

    public record ListarTiposEncargosDescontosOutput
    {
        public int Oid { get; set; } = 0;

        public string Tipo { get; set; }

        public string Nome { get; set; }

        public string Tratamento { get; set; }

        public string Calculo { get; set; }

        public int TratamentoOid { get; set; } = 0;

        public int CategoriaSuperiorOid { get; set; } = 0;
    }

}

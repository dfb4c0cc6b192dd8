/*
 * Finds the company branch that matches an NF-e CNPJ, and keeps only the purchase order numbers
 * from an NF-e that exist in the database. ObterFilialXmlNFe rejects a blank CNPJ and queries
 * branches by the formatted CNPJ. It picks a branch when exactly one matches, or when exactly one
 * of several is flagged 'S'. ObterPedidosValidosXmlNFe gathers order numbers from the invoice
 * header and items through ImportacaoXmlHelper.ExtrairNumPedXml and checks them all in one query
 * against PEDIFORCAD. Each class stores the given context in a field and then calls
 * ExecutarParaObterResultadoOperacao.Executar with its validation and continuation delegates.
 */
using Enterprise.DB;
using Enterprise.Utilitarios.NFeImporter.Contracts;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    #region Classes
    public record PendenciasImportacaoXmlDetalheOutput
    {
        public int Id { get; set; }
        public string TipoPendencia { get; set; }
        public string Mensagem { get; set; }
        public string Informacao { get; set; }
        public string DadosInternos { get; set; }
        public int NumeroItem { get; set; }
    }

    public record ErroImportacaoXmlOutput
    {
        public string Mensagem { get; set; }
        public string Detalhes { get; set; }
    }
    #endregion


    public class ObterFilialXmlNFe
    {
        #region Variaveis
        private EnterpriseDBContext _dbContext { get; set; }
        #endregion

        /// <summary>
        /// The context is kept in _dbContext because _ContinuarAposValidacoes reads it from there;
        /// each call overwrites it.
        /// </summary>
        public ResultadoOperacao<ObterFilialXmlNFeOutput> Executar(string cnpj, EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;

            return ExecutarParaObterResultadoOperacao.Executar(cnpj, _ExecutarValidacoes, _ContinuarAposValidacoes);
        }

        #region Validacoes
        /// <summary>
        /// The pipeline is seeded with true, and its only rule rejects a null or whitespace CNPJ
        /// with the given message.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(string cnpj)
        {
            return new PipelineValidacoes<bool>(true)
                .Adicionar(_ => !string.IsNullOrWhiteSpace(cnpj), "Informe o CNPJ da filial no XML.")
                .Executar();
        }
        #endregion

        #region Pos Validacoes 
        private ObterFilialXmlNFeOutput _ContinuarAposValidacoes(string cnpj)
        {
            FilialLocalizadaXml filialEscolhida = null;

            SqlTextBuilder sql = new SqlTextBuilder();
            // The LEFT JOIN keeps branches that have no matching ADITIVO row, and those come back
            // with a null Padrao. The column aliases match the FilialLocalizadaXml property names.
            sql.Adicionar("SELECT FIL.OID Oid, FIL.FILIAL Codigo, FIL.NOME Nome, ADIT.SVALOR Padrao")
                .Adicionar("FROM FILIALCAD FIL")
                .Adicionar(" LEFT JOIN ADITIVO ADIT ON ADIT.RITEM = FIL.OID AND ADIT.RDEFINICAO = 39554 ")
                .Adicionar("WHERE ")
                .ConcatenarCondicao("FIL.CGC", cnpj.FormatarCNPJ(), "=");

            List<FilialLocalizadaXml> filiaisLocalizadas = sql.BuscarDados<FilialLocalizadaXml>(_dbContext);

            // With zero matches, or with several matches and no single 'S', FilialEscolhida stays
            // null. The full list is still returned either way, so the caller can see the
            // candidates.
            if (filiaisLocalizadas.Count == 1)
            {
                filialEscolhida = filiaisLocalizadas[0];
            }
            else if (filiaisLocalizadas.Count > 1) // Mais de 1, tenta encontrar a filial com campo adicional "padrao" = 'S'
            {
                // Trim and ToUpper let " s" count as the flag. A null Padrao gives null through
                // ?., which never equals "S".
                List<FilialLocalizadaXml> filiaisPadroes = filiaisLocalizadas.Where(x => x.Padrao?.Trim()?.ToUpper() == "S").ToList();

                if (filiaisPadroes.Count == 1)
                {
                    filialEscolhida = filiaisPadroes[0];
                }
            }

            return new ObterFilialXmlNFeOutput()
            {
                FilialEscolhida = filialEscolhida,
                FiliaisLocalizadas = filiaisLocalizadas
            };
        }
        #endregion
    }

    #region Classes
    public record ObterFilialXmlNFeOutput
    {
        public FilialLocalizadaXml FilialEscolhida { get; set; }
        public List<FilialLocalizadaXml> FiliaisLocalizadas { get; set; }
    }

    /// <summary>
    /// The rows of the branch query are mapped to this record, one per matching branch.
    /// </summary>
    public record FilialLocalizadaXml
    {
        public int Oid { get; set; }
        public string Codigo { get; set; }
        public string Nome { get; set; }
        public string Padrao { get; set; }
    }
    #endregion

    public class ObterPedidosValidosXmlNFe
    {
        #region Variaveis
        private EnterpriseDBContext _dbContext { get; set; }
        #endregion

        /// <summary>
        /// A null input is replaced by an empty one, so the continuation sees NotaXml as null and
        /// returns empty collections.
        /// </summary>
        public ResultadoOperacao<ObterPedidosValidosXmlNFeOutput> Executar(ObterPedidosValidosXmlNFeInput input, EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;

            if (input == null)
            {
                input = new ObterPedidosValidosXmlNFeInput();
            }

            return ExecutarParaObterResultadoOperacao.Executar(input, _ExecutarValidacoes, _ContinuarAposValidacoes);
        }

        #region Validacoes
        private ResultadoValidacao<bool> _ExecutarValidacoes(ObterPedidosValidosXmlNFeInput input)
        {
            // This step has no rules, so the continuation always runs.
            return new ResultadoValidacao<bool>() { DadosValidos = true };
        }
        #endregion

        #region Pos Validacoes 
        private ObterPedidosValidosXmlNFeOutput _ContinuarAposValidacoes(ObterPedidosValidosXmlNFeInput input)
        {
            // The collections start empty, not null, so callers get usable collections even on
            // early return.
            var output = new ObterPedidosValidosXmlNFeOutput
            {
                NumeroPedidoCapa = new int[0],
                PedidosItens = new List<PedidosItemXml>()
            };

            if (input.NotaXml == null) return output;

            // capa
            if (!string.IsNullOrWhiteSpace(input.NotaXml.Compra?.NumeroPedido))
            {
                // One header field can yield several order numbers, and all of them are appended.
                output.NumeroPedidoCapa = output.NumeroPedidoCapa
                    .Concat(ImportacaoXmlHelper.ExtrairNumPedXml(input.NotaXml.Compra.NumeroPedido))
                    .ToArray();
            }

            // itens
            foreach (var item in input.NotaXml.Itens)
            {
                // An item is left out entirely when its field is blank or yields no numbers.
                if (string.IsNullOrWhiteSpace(item.NumeroPedidoCompra))
                    continue;

                var nums = ImportacaoXmlHelper.ExtrairNumPedXml(item.NumeroPedidoCompra);
                if (nums.Length == 0) continue;

                output.PedidosItens.Add(new PedidosItemXml
                {
                    NumeroItem = item.NumeroItem,
                    NumeroPedido = nums
                });
            }

            // monta lista única com TODOS os números
            var todosNumeros = output.PedidosItens
                .SelectMany(item => item.NumeroPedido)
                .Union(output.NumeroPedidoCapa)
                .ToList();

            // valida existência no banco (se tiver algo para validar)
            if (todosNumeros.Count > 0)
            {
                // Union removes duplicates. For example, items {10,20} and header {20,30} give the
                // list "10,20,30".
                var listaParaSql = string.Join(",", todosNumeros.Select(x => x.ToString()));

                // One query returns the NUMPED values found, cast to int, and any number not
                // returned is dropped below.
                var numerosValidos = ExecutarSQL
                    .ReadAsDynamic(
                        "SELECT NUMPED FROM PEDIFORCAD WHERE NUMPED IN (" + listaParaSql + ")",
                        _dbContext)
                    .Select(x => (int)x.NUMPED)
                    .ToList();

                // mantém apenas válidos
                output.NumeroPedidoCapa = output.NumeroPedidoCapa
                    .Where(x => numerosValidos.Contains(x))
                    .ToArray();

                foreach (var item in output.PedidosItens)
                {
                    // The filtering is per item. For example, item {10,30} with valid {10} becomes
                    // {10}, while an item with no valid numbers becomes empty and is removed next.
                    item.NumeroPedido = item.NumeroPedido
                        .Where(x => numerosValidos.Contains(x))
                        .ToArray();
                }
            }

            // remove itens sem pedido (inclui os que foram zerados acima)
            output.PedidosItens = output.PedidosItens
                .Where(item => item.NumeroPedido != null && item.NumeroPedido.Any())
                .ToList();

            // The header and item results are filtered independently, so either one can be empty
            // while the other is not.
            return output;
        }

        #endregion
    }

    #region Classes
    public record ObterPedidosValidosXmlNFeInput
    {
        #region Entrada
        public NotaFiscalImportada NotaXml { get; set; }
        #endregion
    }

    public record ObterPedidosValidosXmlNFeOutput
    {
        #region Saída
        /// <summary>
        /// NumeroPedidoCapa holds the header numbers that survived the database check, and
        /// PedidosItens pairs each item number with its surviving order numbers.
        /// </summary>
        public int[] NumeroPedidoCapa { get; set; }
        public List<PedidosItemXml> PedidosItens { get; set; }
        #endregion
    }
    #endregion
}

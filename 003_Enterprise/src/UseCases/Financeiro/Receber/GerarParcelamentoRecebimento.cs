using Enterprise.DB;
using Enterprise.Models;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.Financeiro.Receber
{
    /// <summary>
    /// Input for splitting a receivable total into instalments for one branch.
    /// </summary>
    public record GerarParcelamentoRecebimentoInput
    {
        /// <summary>
        /// Obrigatorio.
        /// </summary>
        public int FilialOid { get; set; }

        /// <summary>
        /// Opcional. Se informado, não aceita DataVencimento.
        /// </summary>
        public int? FormaDePagarOid { get; set; }

        /// <summary>
        /// Obrigatório.
        /// </summary>
        public DateTime DataReferencia { get; set; }

        /// <summary>
        /// Opcional. Por padrão, gera 1 parcela Normal com esta data.
        /// Caso seja informada FormaDePagarOid, DataVencimento não deve ser informada.
        /// </summary>
        public DateTime? DataVencimento { get; set; }

        /// <summary>
        /// Obrigatorio.
        /// </summary>
        public string NumeroInicial { get; set; }

        /// <summary>
        /// Obrigatorio.
        /// </summary>
        public decimal ValorTotal { get; set; }

        /// <summary>
        /// Opcional, utilizado somente quando há Forma de Pagamento com mais de 26 parcelas.
        /// Mostra os desdobramentos em letra, caso contrário são números.
        /// </summary>
        public bool DesdobramentoAlfanumerico { get; set; }
    }

    /// <summary>
    /// One generated instalment of a split receivable, with its type, number, due date and amount.
    /// One item per instalment. Numero is NumeroInicial padded to six digits, plus a "-suffix" when
    /// there is more than one instalment.
    /// </summary>
    public record GerarParcelamentoRecebimentoOutput
    {
        public int TipoParcelaOid { get; set; }
        public string Numero { get; set; }
        public DateTime DataVencimento { get; set; }
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Splits a receivable into instalments: one instalment on a given due date, or several taken
    /// from a payment term. Executar replaces the stored context on every call, and both steps use
    /// it.
    /// </summary>
    public class GerarParcelamentoRecebimento
    {
        protected EnterpriseDBContext _dbContext;
        private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;

        public GerarParcelamentoRecebimento(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            _autorizacaoUsuario = autorizacaoUsuarioServices;
        }

        public ResultadoOperacao<List<GerarParcelamentoRecebimentoOutput>> Executar(GerarParcelamentoRecebimentoInput input, EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;

            return ExecutarParaObterResultadoOperacao.Executar(input, _ => _ExecutarValidacoes(input), _ => _ProcessarAposValidacoes(input));
        }

        private ResultadoValidacao<bool> _ExecutarValidacoes(GerarParcelamentoRecebimentoInput input)
        {
            // Exactly one of FormaDePagarOid and DataVencimento must be given. A term id counts
            // only when it is above 7, which is the same threshold the lookup uses. ValorTotal may
            // be negative but not zero.
            var result = new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => input.FilialOid > 7, "FilialOid não foi informado.")
                .Adicionar(_ => input.DataReferencia.PossuiValor(), "DataReferencia não foi informada.")
                .Adicionar(_ => input.FormaDePagarOid > 7 || input.DataVencimento.PossuiValor(), "FormaDePagarOid ou DataVencimento não foi informado.")
                .Adicionar(_ => !(input.FormaDePagarOid > 7 && input.DataVencimento.PossuiValor()), "DataVencimento só deve ser informada se não for usar forma de pagamento.")
                .Adicionar(_ => !string.IsNullOrWhiteSpace(input.NumeroInicial), "NumeroInicial não foi informado.")
                .Adicionar(_ => input.ValorTotal != 0, "ValorTotal não foi informado.")

                .Adicionar(_ => input.FormaDePagarOid.GetValueOrDefault() <= 7 || _dbContext.FormasDePagar.Any(x => x.Oid == input.FormaDePagarOid && !x.Excluido), "FormaDePagarOid não foi encontrado.")

                //COSTUME: A validação de que o usuário tem acesso as filiais deve ser a última, para gravar o log de informações
                .Adicionar(_ => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(new[] { input.FilialOid }))
                .Executar();

            return result;
        }


        public List<GerarParcelamentoRecebimentoOutput> _ProcessarAposValidacoes(GerarParcelamentoRecebimentoInput input)
        {
            var listaRetornar = new List<GerarParcelamentoRecebimentoOutput>();

            // A due date yields a single instalment with no suffix. NumeroInicial "123" becomes
            // "000123", and numbers already six or more characters long stay unchanged.
            if (input.DataVencimento.PossuiValor())
            {
                listaRetornar.Add(new GerarParcelamentoRecebimentoOutput
                {
                    TipoParcelaOid = 7,
                    Numero = input.NumeroInicial.PadLeft(6, '0'),
                    DataVencimento = input.DataVencimento.Value,
                    Valor = input.ValorTotal
                });
            }
            else
            {
                var prepararParcelas = new PrepararParcelasFormaDePagar();
                var prepararParcelasInput = new PrepararParcelasFormaDePagarInput
                {
                    FilialOid = input.FilialOid,
                    UsuarioOid = _autorizacaoUsuario.UsuarioLogado.OidUsuario.Value,
                    FormaDePagarOid = input.FormaDePagarOid.Value,
                    DataReferencia = input.DataReferencia,
                    ContaReceber = true
                };

                var parcelas = prepararParcelas.Executar(prepararParcelasInput, _dbContext).RBang();

                // Sums the rounded shares so the lost cents can go to the last instalment after
                // the loop. For example, 100.00 split into three shares of 33.3333% gives 33.33
                // each, or 99.99 in all, so the last instalment becomes 33.34.
                decimal totalCalculado = 0;
                int i = 0;
                foreach (var parcela in parcelas)
                {
                    // A single instalment gets no suffix. Otherwise i = 1 gives "-2", or "-B" when
                    // DesdobramentoAlfanumerico is set, since character 65 is 'A'.
                    var desdobramento = parcelas.Count == 1 ? "" : input.DesdobramentoAlfanumerico ? $"{(char)(i + 65)}" : $"{(i + 1)}";

                    listaRetornar.Add(new GerarParcelamentoRecebimentoOutput
                    {
                        TipoParcelaOid = parcela.TipoOid,
                        Numero = $"{input.NumeroInicial.PadLeft(6, '0')}{(desdobramento != "" ? "-" + desdobramento : "")}",
                        DataVencimento = parcela.Data,
                        Valor = MathHelper.Arredondar(input.ValorTotal * (parcela.Percentual / 100), 2)
                    });

                    // The list is empty before this loop, so index i is the instalment just added.
                    totalCalculado += listaRetornar[i].Valor;
                    i++;
                }

                //Verifica se não perdeu nenhum centavo nos cálculos de parcelar.
                if (listaRetornar.Count > 0 && totalCalculado != input.ValorTotal)
                    listaRetornar[i - 1].Valor += input.ValorTotal - totalCalculado;
            }

            return listaRetornar;
        }
    }
}

using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.Web;

namespace Enterprise.UseCases.Boleto;

/// <summary>
/// Settles the receivable of a boleto that the boleto service (TecnoSpeed) reports as paid: the
/// open receivable whose number is the boleto's document number gets the amount paid added to its
/// accumulated credit, and becomes settled (LIQUIDADO) once nothing is left to pay. Lookup, checks
/// and update run in one transaction.
/// </summary>
public class LiquidarBoletoIntegracaoTecnoSpeed
{
    public ResultadoOperacao<LiquidarBoletoIntegracaoTecnoSpeedOutput> Executar(
        BoletoLiquidadoSimplificadoInput input,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        try
        {
            transactionContext.BeginTransaction(dbContext);

            // At most two are read: one is the receivable to settle, a second makes the number ambiguous.
            var numeroDocumento = input?.NumeroDocumento?.Trim();
            var contas = string.IsNullOrEmpty(numeroDocumento)
                ? new List<ContaAReceber>()
                : dbContext.ContasAReceber
                    .Where(c => c.Codigo == numeroDocumento)
                    .Where(c => c.SituacaoOid == Oid.Situacao.ABERTO)
                    .Where(c => c.ValorNaMoeda1 - (c.CreditoAcumulado ?? 0) > 0)
                    .OrderBy(c => c.Oid)
                    .Take(2)
                    .ToList();

            var validacoes = _ExecutarValidacoes(input, usuario, contas);

            var resultado = !validacoes.DadosValidos
                ? ResultadoOperacao<LiquidarBoletoIntegracaoTecnoSpeedOutput>.ErroValidacao(validacoes.Mensagem)
                : ResultadoOperacao<LiquidarBoletoIntegracaoTecnoSpeedOutput>.Sucesso(
                    _ContinuarAposValidacoes(input!, contas[0], dbContext));

            transactionContext.Commit();
            return resultado;
        }
        catch (Exception ex)
        {
            transactionContext.Rollback();
            return ObterResultadoOperacaoParaExcecao<LiquidarBoletoIntegracaoTecnoSpeedOutput>.Obter(ex);
        }
    }

    private static ResultadoValidacao<BoletoLiquidadoSimplificadoInput?> _ExecutarValidacoes(
        BoletoLiquidadoSimplificadoInput? input,
        UsuarioLogado usuario,
        List<ContaAReceber> contas)
    {
        return new PipelineValidacoes<BoletoLiquidadoSimplificadoInput?>(input)
            .Adicionar(p => p != null, "Dados do boleto não informados.")
            .Adicionar(_ => usuario?.OidUsuario > 0, "Usuário não identificado.")
            .Adicionar(p => !string.IsNullOrWhiteSpace(p!.NumeroDocumento), "Número do documento do boleto não informado.")
            .Adicionar(p => p!.ValorPago > 0, "Valor pago do boleto deve ser maior que zero.")
            .Adicionar(_ => contas.Count > 0, p => $"Nenhuma conta a receber em aberto para o boleto {p!.NumeroDocumento.Trim()}.")
            .Adicionar(_ => contas.Count == 1, p => $"Mais de uma conta a receber em aberto para o boleto {p!.NumeroDocumento.Trim()}.")
            .Executar();
    }

    private static LiquidarBoletoIntegracaoTecnoSpeedOutput _ContinuarAposValidacoes(
        BoletoLiquidadoSimplificadoInput input,
        ContaAReceber conta,
        EnterpriseDBContext dbContext)
    {
        conta.CreditoAcumulado = (conta.CreditoAcumulado ?? 0) + input.ValorPago;
        var saldo = (conta.ValorNaMoeda1 ?? 0) - conta.CreditoAcumulado.Value;
        if (saldo <= 0)
        {
            conta.SituacaoOid = Oid.Situacao.LIQUIDADO;
        }

        dbContext.SaveChanges();

        return new LiquidarBoletoIntegracaoTecnoSpeedOutput
        {
            OidContaAReceber = conta.Oid,
            NumeroDocumento = conta.Codigo?.Trim(),
            ValorPago = input.ValorPago,
            Saldo = saldo,
            Liquidada = saldo <= 0
        };
    }
}

/// <summary>
/// What the boleto service tells of a paid boleto: its document number (the receivable's number)
/// and the amount paid.
/// </summary>
public record BoletoLiquidadoSimplificadoInput
{
    public string NumeroDocumento { get; set; } = null!;
    public decimal ValorPago { get; set; }
}

public record LiquidarBoletoIntegracaoTecnoSpeedOutput
{
    public int OidContaAReceber { get; set; }
    public string? NumeroDocumento { get; set; }
    public decimal ValorPago { get; set; }
    public decimal Saldo { get; set; }
    public bool Liquidada { get; set; }
}

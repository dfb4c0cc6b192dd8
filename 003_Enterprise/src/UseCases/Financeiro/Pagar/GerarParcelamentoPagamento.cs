/*
 * Splits a payable total into installments after checking the input. Executar stores the database
 * context in a field and passes two callbacks to ExecutarParaObterResultadoOperacao: one runs the
 * validation pipeline and one builds the installments. Both callbacks read _dbContext, so Executar
 * must set it before either runs. If a due date is given, a single installment carries the whole
 * total. Otherwise the percentages from PrepararParcelasFormaDePagar set the installments, each
 * gets a suffixed number, and any rounding difference goes onto the last one.
 */
using Enterprise.DB;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;

namespace Enterprise.UseCases.Financeiro.Pagar;

public class GerarParcelamentoPagamento
{
	/// <summary>
	/// Assigned on every Executar call and shared by the validation queries and the processing
	/// step.
	/// </summary>
	protected EnterpriseDBContext _dbContext = null!;
	private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;

    public GerarParcelamentoPagamento(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        => (_autorizacaoUsuario) = (autorizacaoUsuarioServices);

    public ResultadoOperacao<List<GerarParcelamentoPagamentoOutput>> Executar(GerarParcelamentoPagamentoInput input, EnterpriseDBContext dbContext)
	{
		_dbContext = dbContext;
		return ExecutarParaObterResultadoOperacao.Executar<GerarParcelamentoPagamentoInput, List<GerarParcelamentoPagamentoOutput>>(
			input,
			_ => _ExecutarValidacoes(input),
			_ => _ProcessarAposValidacoes(input)
		);
	}

	private ResultadoValidacao<bool> _ExecutarValidacoes(GerarParcelamentoPagamentoInput input)
	{
		// Ids of 7 or below count as not informed. Exactly one of FormaDePagarOid and
		// DataVencimento must be given. DataChegada is required only when a supplier is given, and
		// the existence checks are skipped when their id is not above 7.
		return new PipelineValidacoes<bool>(true)
            .Adicionar(_ => input != null, "Input não foi informado.")
            .Adicionar(_ => input.FilialOid > 7, "FilialOid não foi informado.")
            .Adicionar(_ => input.DataReferencia.PossuiValor(), "DataReferencia não foi informada.")
            .Adicionar(_ => input.FormaDePagarOid > 7 || input.DataVencimento.PossuiValor(), "FormaDePagarOid ou DataVencimento não foi informado.")
            .Adicionar(_ => !(input.FormaDePagarOid > 7 && input.DataVencimento.PossuiValor()), "DataVencimento só deve ser informada se não for usar forma de pagamento.")
            .Adicionar(_ => !string.IsNullOrWhiteSpace(input.NumeroInicial), "NumeroInicial não foi informado.")
            .Adicionar(_ => input.ValorTotal != 0, "ValorTotal não foi informado.")
            .Adicionar(_ => !(input.FornecedorOid > 7) || input.DataChegada.PossuiValor(), "DataChegada não foi informada.")
            .Adicionar(_ => input.FormaDePagarOid.GetValueOrDefault() <= 7 || _dbContext.FormasDePagar.Any(x => x.Oid == input.FormaDePagarOid && !x.Excluido), $"FormaDePagarOid não foi encontrado.")
            .Adicionar(_ => input.FornecedorOid.GetValueOrDefault() <= 7 || ExecutarSQL.VerificarExisteRegistro("FORNECEDOR_R", "OID", input.FornecedorOid, _dbContext), $"FornecedorOid não foi encontrado.")
            .Adicionar(_ => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline([input.FilialOid]))
        .Executar();
    }

    public List<GerarParcelamentoPagamentoOutput> _ProcessarAposValidacoes(GerarParcelamentoPagamentoInput input)
    {
        var outputList = new List<GerarParcelamentoPagamentoOutput>();
        // Explicit due date path: one installment of type 7 with the number padded to six digits
        // (e.g. "123" becomes "000123") and the full ValorTotal.
        if (input.DataVencimento.PossuiValor())
        {
            outputList.Add(new GerarParcelamentoPagamentoOutput
            {
                TipoParcelaOid = 7,
                Numero = input.NumeroInicial.PadLeft(6, '0'),
                DataVencimento = (DateTime)input.DataVencimento!,
                Valor = input.ValorTotal,
            });
        }
        else
        {
            // Reads the logged user's OidUsuario through .Value, so a user id must be present here
            // or the call throws.
            var inputPrep = new PrepararParcelasFormaDePagarInput
            {
                FilialOid = input.FilialOid,
                UsuarioOid = _autorizacaoUsuario.UsuarioLogado.OidUsuario!.Value,
                FormaDePagarOid = input.FormaDePagarOid!.Value,
	            DataReferencia = input.DataReferencia,
	            DataChegada = input.DataChegada,
                FornecedorOid = input.FornecedorOid
            };
            var parcelas = new PrepararParcelasFormaDePagar()
                .Executar(inputPrep, _dbContext).RBang();
            decimal acumuladoValor = 0;
            var index = 0;
            foreach (var item in parcelas)
            {
                // No suffix when there is only one installment. Otherwise index 0,1,2 gives
                // "A","B","C" (index+65 as a character) or "1","2","3". For example, "45" split in
                // three alphanumerically gives "000045-A", "000045-B" and "000045-C".
                var sequencia = parcelas!.Count == 1 ? "" : (input.DesdobramentoAlfanumerico ? ((char)(index + 65)).ToString() : (index + 1).ToString());
                // Each amount is ValorTotal times Percentual/100, rounded to two decimals.
                outputList.Add(new GerarParcelamentoPagamentoOutput
                {
                    TipoParcelaOid = item.TipoOid,
                    Numero = input.NumeroInicial.PadLeft(6, '0') + (sequencia != "" ? "-" + sequencia : ""),
                    DataVencimento = item.Data,
                    Valor = MathHelper.Arredondar(input.ValorTotal * (item.Percentual / 100), 2)
                });
                // Adds up the rounded values just added so that the total can be compared with
                // ValorTotal afterwards.
                acumuladoValor += outputList[index].Valor;
                index++;
            }
            //Adiciona diferença de arredondamento na última parcela
            if (outputList.Count > 0 && acumuladoValor != input.ValorTotal)
            {
                // index equals the list count after the loop, so index-1 is the last installment.
                // For example, 100 split into 33.33% three times gives 33.33 each, a sum of 99.99,
                // so the last one becomes 33.34.
                outputList[index - 1].Valor += input.ValorTotal - acumuladoValor;
            }
		}
		return outputList;
    }
}

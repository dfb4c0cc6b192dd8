/*
 * Defines the situation strings for a device's access to an application, a check of whether a
 * stored access record's hash still matches its situation, and a license-validation use case.
 * Normalizar maps caller input onto the three persistible situations. SituacaoHashValor rechecks
 * integrity through AcessoAplicativoDispositivoHash.Conferir. ValidarLicencaAplicativo runs an
 * input pipeline against the database context it receives and turns any failure into an E000A
 * error.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.UseCases.LogOperacao;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

#region SituacaoAcessoDispositivo
// Situação atribuída ao último acesso de um dispositivo a um aplicativo.
public static class SituacaoAcessoDispositivo
{
    // Situações gravadas na tabela.
    public const string AUTORIZADO = "AUTORIZADO";
    public const string NAO_AUTORIZADO = "NAO_AUTORIZADO";
    public const string AUTORIZACAO_PENDENTE = "AUTORIZACAO_PENDENTE";

    // Situações calculadas para o dispositivo (sem registro, ou registro com hash divergente). Não são gravadas na
    // tabela.
    public const string NAO_CADASTRADO = "NAO_CADASTRADO";
    /// <summary>
    /// Same text as SituacaoHashValor.INVALIDO, so a record with a divergent hash and this filter
    /// value compare equal as strings.
    /// </summary>
    public const string INVALIDO = "INVALIDO";

    // Situações aceitas para gravação (autorizar/desautorizar).
    public static readonly IReadOnlyList<string> Persistiveis = new[]
    {
        AUTORIZADO,
        NAO_AUTORIZADO,
        AUTORIZACAO_PENDENTE,
    };

    // Valores do filtro de situação (inclui a situação calculada INVALIDO).
    public static readonly IReadOnlyList<string> Filtraveis = new[]
    {
        AUTORIZADO,
        NAO_AUTORIZADO,
        AUTORIZACAO_PENDENTE,
        INVALIDO,
    };

    // Normaliza um valor de entrada para a constante canônica (case-insensitive). Retorna null quando o valor não
    // corresponder a uma situação persistível.
    public static string? Normalizar(string? situacao)
    {
        // Null, empty or blank input yields null rather than an error, so callers must treat null
        // as rejection.
        if (string.IsNullOrWhiteSpace(situacao)) return null;
        var informada = situacao.Trim();
        // Matching trims the input, ignores case with an ordinal comparison, and searches only
        // Persistiveis. For example, " autorizado " gives "AUTORIZADO", while "invalido" gives
        // null because computed situations are excluded.
        return Persistiveis.FirstOrDefault(s => string.Equals(s, informada, StringComparison.OrdinalIgnoreCase));
    }
}
#endregion

#region SituacaoHashValor
// Especifica se um registro de acesso (situação + hash) está íntegro ou corrompido. Quando o hash confere com a
// situação gravada, retorna VALIDO; quando não confere, ou quando não existe registro, retorna INVALIDO.
public static class SituacaoHashValor
{
    public const string VALIDO = "VALIDO";
    public const string INVALIDO = "INVALIDO";

    public static string Obter(Enterprise.Models.AcessoAplicativoDispositivo? registro)
    {
        // A missing record counts as corrupted, so this value alone cannot tell absence apart from
        // a hash mismatch.
        if (registro == null) return INVALIDO;
        return AcessoAplicativoDispositivoHash.Conferir(registro.OidAplicativo, registro.IDDispositivo, registro.Situacao, registro.Hash)
          ? VALIDO
          : INVALIDO;
    }
}
#endregion

#region ValidarLicencaAplicativo
public class ValidarLicencaAplicativo
{
    public record Input
    {
        public int? AplicativoOid { get; set; }
    }

    public record Output
    {
        [Newtonsoft.Json.JsonProperty("licencaValida")]
        public bool LicencaValida { get; set; }
    }

    public virtual ResultadoOperacao<Output> Executar(
        Input input,
        EnterpriseDBContext dbContext)
    {
        try
        {
            if (!_ExecutarValidacoes(input, dbContext, out ErroSistema? erroSistema))
                return ResultadoOperacao<Output>.Falha(erroSistema!);

            // Once every validation passes the license is reported valid. No path returns
            // LicencaValida false; invalid input comes back as a failure instead.
            return ResultadoOperacao<Output>.Sucesso(new Output
            {
                LicencaValida = true,
            });
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }

    private static bool _ExecutarValidacoes(
        Input input,
        EnterpriseDBContext dbContext,
        out ErroSistema? erroSistema)
    {
        // The null and positive-value tests come before the lookup that dereferences
        // AplicativoOid.Value. The first two share one message, so a null input and a missing or
        // non-positive id read the same.
        var resultado = new PipelineValidacoes<Input>(input)
          .Adicionar(p => p != null, "AplicativoOid não informado.")
          .Adicionar(p => p.AplicativoOid.HasValue && p.AplicativoOid.Value > 0, "AplicativoOid não informado.")
          .Adicionar(p => ConstantesAcessoAplicativoDispositivo.AplicativoCadastrado(p.AplicativoOid!.Value, dbContext), "AplicativoOid não cadastrado.")
          .Executar();

        if (!resultado.DadosValidos)
        {
            // Every validation failure maps to code E000A, with the pipeline's message substituted
            // for the %mensagem placeholder.
            erroSistema = new ErroSistema
            {
                CodigoErro = "E000A",
                Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                {
                    ["%mensagem"] = resultado.Mensagem!,
                }),
            };

            return false;
        }

        erroSistema = null;
        return true;
    }
}
#endregion

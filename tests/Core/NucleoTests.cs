using Enterprise;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Xunit;

namespace Enterprise.Tests.Core;

public class NucleoTests
{
    [Fact]
    public void Pipeline_para_na_primeira_regra_que_falha_e_devolve_a_sua_mensagem()
    {
        string? texto = null;

        // The second rule dereferences what the first one guards: it must not run.
        var resultado = new PipelineValidacoes<bool>(true)
            .Adicionar(_ => texto != null, "Texto não foi informado.")
            .Adicionar(_ => texto!.Length > 0, _ => "Texto vazio.")
            .Executar();

        Assert.False(resultado.DadosValidos);
        Assert.Equal("Texto não foi informado.", resultado.Mensagem);
    }

    [Fact]
    public void Excecao_de_erro_do_sistema_vira_resultado_com_o_codigo_do_proprio_erro()
    {
        var resultado = ExecutarParaObterResultadoOperacao.Executar<int, bool>(1,
            _ => new PipelineValidacoes<bool>(true).Executar(),
            _ => throw new ErroSistemaException(new ErroSistema { CodigoErro = "E000C", Mensagem = "Sem token." }));

        Assert.Equal(StatusOperacao.ERRO, resultado.Status);
        Assert.Equal("E000C", resultado.Erro!.CodigoErro);
        Assert.Equal("Sem token.", resultado.Erro.Mensagem);
    }

    [Fact]
    public void Env_devolve_null_para_variavel_nao_definida()
    {
        Assert.Null(Env._("ENTERPRISE_TESTE_VARIAVEL_NUNCA_DEFINIDA"));
    }
}

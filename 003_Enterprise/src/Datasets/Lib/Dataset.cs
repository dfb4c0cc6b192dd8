using System.Reflection;
using System.Text.Json;
using Enterprise.DB;

namespace Enterprise.Datasets.Lib;

/// <summary>
/// Base dos datasets da Central de Relatórios. <see cref="Carregar"/> roda os passos na ordem:
/// filtros, validações, parâmetros do cabeçalho, carga; <see cref="ToJson"/> entrega o resultado ao
/// gerador (jsprrun.py) como {"parametros": {...}, "dados": [...]}: os dados são as linhas montadas
/// das colunas [EhSeries] (uma linha por posição) ou, quando o dataset o preenche, <see cref="Dados"/>.
/// </summary>
public abstract class Dataset<T> where T : Dataset<T>
{
    protected EnterpriseDBContext dbContext;

    /// <summary>
    /// <paramref name="complemento"/>: ListaDeOfertaDataset passa null como quarto argumento; nada o lê.
    /// </summary>
    protected Dataset(EnterpriseDBContext dbContext, object filtros, ParametrosImutaveis parametrosImutaveis,
        object? complemento = null)
    {
        this.dbContext = dbContext;
        Filtros = filtros;
        ParametrosImutaveis = parametrosImutaveis;
    }

    /// <summary>O registro de filtros recebido; cada dataset o converte no seu tipo.</summary>
    protected object Filtros { get; }

    public ParametrosImutaveis ParametrosImutaveis { get; }

    public string CodigoMenuAcesso { get; set; }

    /// <summary>As linhas do relatório, para os datasets que não usam colunas [EhSeries].</summary>
    public object Dados { get; set; }

    protected abstract bool _ExecutarValidacoes(out ErroSistema? erroSistema);

    protected abstract void _InicializaFiltros();

    protected abstract void _InicializaParametros();

    public abstract ResultadoOperacao<T> _Carregar();

    /// <summary>Uma validação que falha ou uma carga sem sucesso vira <see cref="ErroSistemaException"/>.</summary>
    public T Carregar()
    {
        _InicializaFiltros();

        if (!_ExecutarValidacoes(out var erroSistema))
            throw new ErroSistemaException(erroSistema);

        _InicializaParametros();

        var resultado = _Carregar();
        if (resultado.Status != StatusOperacao.SUCESSO)
            throw new ErroSistemaException(resultado.Erro);

        return (T)this;
    }

    protected bool FiltroDefinido<TValor>(FiltroValor<TValor> filtro) => filtro != null && filtro.FiltroPreenchido();

    /// <summary>Acrescenta uma linha: cada chave é o nome de uma propriedade [EhSeries].</summary>
    protected void Adicionar(Dictionary<string, object> linha)
    {
        var series = ColunasSeries();
        foreach (var (nome, valor) in linha)
            series[nome].Adicionar(valor);
    }

    public string ToJson()
    {
        var parametros = GetType().GetProperties()
            .Where(p => p.IsDefined(typeof(ParametroAttribute)))
            .ToDictionary(p => p.Name, p => p.GetValue(this));

        var dados = Dados;
        if (dados == null)
        {
            var series = ColunasSeries();
            var linhas = series.Count == 0 ? 0 : series.Values.Max(s => s.Valores.Count);
            dados = Enumerable.Range(0, linhas)
                .Select(i => series.ToDictionary(s => s.Key, s => i < s.Value.Valores.Count ? s.Value.Valores[i] : null))
                .ToList();
        }

        return JsonSerializer.Serialize(new Dictionary<string, object?> { ["parametros"] = parametros, ["dados"] = dados });
    }

    private Dictionary<string, ISeries> ColunasSeries() => GetType().GetProperties()
        .Where(p => p.IsDefined(typeof(EhSeriesAttribute)))
        .ToDictionary(p => p.Name, p => (ISeries)p.GetValue(this)!);
}

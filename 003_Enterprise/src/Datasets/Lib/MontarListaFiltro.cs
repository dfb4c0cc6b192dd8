using Enterprise.DB;

namespace Enterprise.Datasets.Lib;

/// <summary>
/// O texto do cabeçalho com os itens escolhidos num filtro de lista: os nomes, separados por ", ".
/// Ofertas e classes de produto: o código não tem tabela de nomes conhecida, então vão os códigos.
/// </summary>
public static class MontarListaFiltro
{
    public static string NomesTransportadoras(EnterpriseDBContext dbContext, FiltroIn<string[]> filtro) =>
        Nomes(dbContext, "SELECT NOME AS nome FROM TABTRANFAT WHERE CODTRAN IN ({0}) ORDER BY NOME",
            filtro.Valor.Cast<object>().ToList());

    public static string NomesFornecedores(EnterpriseDBContext dbContext, FiltroIn<string[]> filtro) =>
        Nomes(dbContext, "SELECT NOME AS nome FROM FORNECECAD WHERE OID IN ({0}) ORDER BY NOME",
            filtro.Valor.Where(c => int.TryParse(c, out _)).Select(c => (object)int.Parse(c)).ToList());

    public static string NomesOfertas(EnterpriseDBContext dbContext, FiltroIn<string[]> filtro) =>
        string.Join(", ", filtro.Valor);

    public static string NomesClassesProdutos(EnterpriseDBContext dbContext, FiltroIn<string[]> filtro) =>
        string.Join(", ", filtro.Valor);

    private static string Nomes(EnterpriseDBContext dbContext, string sql, List<object> codigos)
    {
        if (codigos.Count == 0)
            return string.Empty;

        var parametros = codigos.Select((codigo, i) => new ParametroSQL { Nome = $"@p{i}", Valor = codigo }).ToList();
        var nomes = ExecutarSQL.DictAsObject(string.Format(sql, string.Join(", ", parametros.Select(p => p.Nome))),
                dbContext, parametros)
            .Select(linha => linha["nome"]?.ToString()?.Trim());

        return string.Join(", ", nomes.Where(nome => !string.IsNullOrEmpty(nome)));
    }
}

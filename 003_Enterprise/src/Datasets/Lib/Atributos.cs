namespace Enterprise.Datasets.Lib;

/// <summary>Código do relatório (Central de Relatórios) que o dataset alimenta, ex. "R0007".</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RelatorioAttribute : Attribute
{
    public RelatorioAttribute(string codigo)
    {
        Codigo = codigo;
    }

    public string Codigo { get; }
}

/// <summary>Valor do cabeçalho do relatório: vai para "parametros" no JSON.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParametroAttribute : Attribute
{
}

/// <summary>Coluna do relatório (uma <see cref="Series{T}"/>): vai para as linhas de "dados" no JSON.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class EhSeriesAttribute : Attribute
{
}

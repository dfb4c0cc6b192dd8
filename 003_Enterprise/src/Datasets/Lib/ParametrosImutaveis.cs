namespace Enterprise.Datasets.Lib;

/// <summary>Empresa e filial de quem pede o relatório; não vêm dos filtros.</summary>
public class ParametrosImutaveis
{
    public int OidEmpresa { get; init; }
    public int OidFilial { get; init; }
}

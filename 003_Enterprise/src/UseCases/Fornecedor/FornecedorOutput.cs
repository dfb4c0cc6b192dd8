namespace Enterprise.UseCases.Fornecedor;

/// <summary>
/// One supplier as the supplier view FORNECEDOR_R shows it; CpfCnpj is the formatted identifier
/// stored there.
/// </summary>
public record FornecedorOutput
{
    public int Oid { get; set; }
    public string Nome { get; set; } = null!;
    public string? CpfCnpj { get; set; }
    public string? InscricaoEstadual { get; set; }
}

public record ListarTodosFornecedoresOutput
{
    public List<FornecedorOutput> Fornecedores { get; set; } = new();
}

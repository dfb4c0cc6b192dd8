namespace Enterprise.Utils.Parametros.ControleDeEstoque;

/// <summary>Nomes internos (NomeInterno) dos parâmetros do controle de estoque, por empresa.</summary>
public static class Empresa
{
    public const string CHAVE_MOVIMENTACAO_ESTOQUE = "CHAVE_MOVIMENTACAO_ESTOQUE";
}

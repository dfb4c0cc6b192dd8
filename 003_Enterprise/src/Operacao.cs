namespace Enterprise;

/// <summary>Tipo de operação gravado no log de operações.</summary>
public enum Operacao
{
    INCLUSAO,
    ALTERACAO,
    ATUALIZACAO,
    EXCLUSAO
}

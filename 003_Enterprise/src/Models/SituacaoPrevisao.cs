namespace Enterprise.Models;

/// <summary>Situação da previsão de uma conta: 1 prevista, 3 confirmada.</summary>
public enum SituacaoPrevisao
{
    Previsto = 1,
    Confirmado = 3
}

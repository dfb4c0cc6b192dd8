namespace Enterprise.Models;

/// <summary>Como a nota fiscal foi criada (COMPLEMENTONFENTRA/COMPLEMENTONFSAIDA.FlagCriacao).</summary>
public enum FlagCriacaoNotaFiscal
{
    CriadoPelaEnterpriseViaImportacaoXml = 3
}

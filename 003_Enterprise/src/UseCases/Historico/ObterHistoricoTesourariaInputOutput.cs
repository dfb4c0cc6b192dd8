using Enterprise.DB;

namespace Enterprise.UseCases.Historico
{
    /// <summary>The treasury TPO, the context to read it with, and the values for the {Chave} placeholders.</summary>
    public record ObterHistoricoTesourariaInput
    {
        public int TpoOid { get; set; }
        public EnterpriseDBContext DbContext { get; set; }
        public PropriedadesHistoricoTesouraria Propriedades { get; set; }
    }

    public record ObterHistoricoTesourariaOutput
    {
        public int HistoricoOid { get; set; }
        public string Historico { get; set; }
    }

    /// <summary>Placeholder values by name; an unknown name gives null.</summary>
    public class PropriedadesHistoricoTesouraria : Dictionary<string, string>
    {
        public string Obter(string nome) => TryGetValue(nome, out var valor) ? valor : null;
    }
}

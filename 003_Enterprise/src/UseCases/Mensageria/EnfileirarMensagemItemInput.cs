namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// Item de enfileiramento interno.
    /// </summary>
    public class EnfileirarMensagemItemInput
    {
        /// <summary>
        /// Optional; nothing shown here checks it for null or empty.
        /// </summary>
        public string? NomeInternoEvento { get; set; }

        public Newtonsoft.Json.Linq.JToken? ContextoOperacao { get; set; }
    }
}

namespace Enterprise.UseCases.Mensageria
{
    public class EnfileirarContasAReceberAVencerInput
    {
        /// <summary>
        /// When null, the configured environment variable is used instead.
        /// </summary>
        public int? DiasVencimento { get; set; }
    }
}

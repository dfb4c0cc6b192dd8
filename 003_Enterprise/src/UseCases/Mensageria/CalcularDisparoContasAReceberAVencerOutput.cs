using System;

namespace Enterprise.UseCases.Mensageria
{
    public class CalcularDisparoContasAReceberAVencerOutput
    {
        /// <summary>
        /// True only when the number of whole days since the start is a multiple of the cycle
        /// length.
        /// </summary>
        public bool EhDiaDeDisparo { get; set; }
        /// <summary>
        /// Is the reference date itself on a sending day; otherwise it is the next sending day.
        /// </summary>
        public DateTime ProximoDisparo { get; set; }
    }
}

/*
 * Pairs a superior and an inferior TPO with a Nivel.
 */
namespace Enterprise.Models;

public class DescendenciaTpo
{
    public int Nivel { get; set; }
    public int TpoSuperior { get; set; }
    public int TpoInferior { get; set; }
}

namespace Enterprise.UseCases.SrvCusto;

// The cost calculator ICadastrarPedidoDeCompra takes; nothing implements or calls it, so it has no member.
public interface ICalcularCustos;

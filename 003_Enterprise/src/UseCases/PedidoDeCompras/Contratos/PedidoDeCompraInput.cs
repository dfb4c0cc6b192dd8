namespace Enterprise.UseCases.PedidoDeCompras.Contratos;

// The contract ICadastrarPedidoDeCompra names; nothing implements or calls it, so no member is read.
public record PedidoDeCompraInput;

public record CadastrarPedidoDeCompraOutput;

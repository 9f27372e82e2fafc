/*
 * Plain data classes, one per query shape: order items with their validation flags, order headers,
 * billed items and gifts, channel order status, customer data, and returns with their items. They
 * hold no logic, so every conversion between types happens in the code that fills them.
 */
namespace selrolin.model
{
    // Linhas lidas das tabelas e views de integracao do Consinco
    public class PedidoItem
    {
        public string NumPedrca { get; set; }
        public string NumItem { get; set; }
        public string CodAuxiliar { get; set; }
        public string IdForcavenda { get; set; }
        /// <summary>
        /// EstoqueOk, PrecoOk and the lowercase ...ok fields are strings, not bools, so the flag
        /// text from the query is kept unparsed.
        /// </summary>
        public string EstoqueOk { get; set; }
        public string PrecoOk { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// These quantities are decimal, unlike the long quantities of the billing and return
        /// classes below, so fractional stock or promotion amounts survive here.
        /// </summary>
        public decimal QtestoqueDisp { get; set; }
        public decimal QtPromocionada { get; set; }
        public string planopagamentook { get; set; }
        public string cobrancaok { get; set; }
        public string rcaok { get; set; }
        public string filialok { get; set; }
    }

    public class PedidoMadVenda
    {
        public string name { get; set; }
        public string businessGroupExternalCode { get; set; }
        /// <summary>
        /// Nullable, so a row without a business line stays null instead of becoming 0;
        /// DadosCliente uses the same int? type.
        /// </summary>
        public int? businessLine { get; set; }
        public string type { get; set; }
        public string document { get; set; }
        public string adress { get; set; }
        /// <summary>
        /// This class spells the field adress while DadosCliente spells it address, so code mapping
        /// between them must use each name as written.
        /// </summary>
        public string zipcode { get; set; }
        public string cityCode { get; set; }
        public string stateCode { get; set; }
        public string creatorSystemOrderCode { get; set; }
        public string erpOrderCode { get; set; }
        public string system { get; set; }
        public string wayOfOrdering { get; set; }
        /// <summary>
        /// Dates are kept as strings, so this class does no format or time-zone conversion.
        /// </summary>
        public string captureDate { get; set; }
        public string status { get; set; }
        public string statusDate { get; set; }
        public string reasonStatus { get; set; }
        public string billingDate { get; set; }
        public string PaymentPlanCode { get; set; }
        public string paymentMode { get; set; }
        public string vendorCode { get; set; }
        public string origem { get; set; }
        public string nroempresa { get; set; }
        /// <summary>
        /// nroempresa is a string but nrosegmento is an int, so a segment that is never set stays
        /// at 0.
        /// </summary>
        public int nrosegmento { get; set; }
    }

    public class PedidoItemFaturamento
    {
        public string number { get; set; }
        public string ean { get; set; }
        /// <summary>
        /// Quantities here are long, whole units only, so decimal values from the order side must
        /// be converted before they are assigned.
        /// </summary>
        public long originalQuantity { get; set; }
        public long finalQuantity { get; set; }
        public decimal unitPriceListValue { get; set; }
        public decimal unitPriceValue { get; set; }
        public string billingDate { get; set; }
        public string erpNumber { get; set; }
    }

    public class PedidoGiftFaturamento
    {
        public string number { get; set; }
        public string ean { get; set; }
        public long originalQuantity { get; set; }
        public long finalQuantity { get; set; }
        public string erpNumber { get; set; }
        public string billingDate { get; set; }
    }

    public class PedidoCanaisFaturamento
    {
        public string situacaoPedido { get; set; }
    }

    public class DadosCliente
    {
        public string codInterno { get; set; }
        public string name { get; set; }
        public string businessGroupExternalCode { get; set; }
        public int? businessLine { get; set; }
        /// <summary>
        /// Here type and cityCode are ints, whereas PedidoMadVenda keeps type and cityCode as
        /// strings.
        /// </summary>
        public int type { get; set; }
        public string document { get; set; }
        public string address { get; set; }
        public string zipCode { get; set; }
        public int cityCode { get; set; }
        public string stateCode { get; set; }
    }

    public class DadosDevolucao
    {
        /// <summary>
        /// Both return classes carry seqNota and the two order codes, so item rows can be matched
        /// to their header through these values.
        /// </summary>
        public string seqNota { get; set; }
        public string creatorSystemOrderCode { get; set; }
        public string erpOrderCode { get; set; }
        public int type { get; set; }
        public string date { get; set; }
    }

    public class DadosDevolucaoItens
    {
        public string seqNota { get; set; }
        public string creatorSystemOrderCode { get; set; }
        public string erpOrderCode { get; set; }
        public string erpTransationCode { get; set; }
        public string erpNumber { get; set; }
        public int type { get; set; }
        public string ean { get; set; }
        public long quantidade { get; set; }
        public string reason { get; set; }
        public string date { get; set; }
    }
}

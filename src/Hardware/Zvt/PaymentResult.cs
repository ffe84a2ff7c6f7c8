/*
 * Holds the outcome of one agent payment, with optional card receipt details filled from the
 * agent's reply.
 */
namespace LanlaRo.Hardware.Zvt;

/// <summary>
/// Ergebnis einer Zahlung ueber den lokalen Zahlungs-Agenten.
/// </summary>
public sealed record PaymentResult(string Status, long AmountCents, PaymentReceipt? Receipt = null, string? Raw = null);

public sealed class PaymentReceipt
{
    public string? CardBrand { get; set; }
    public string? Pan { get; set; }
    public string? TraceNumber { get; set; }
    public string? TerminalId { get; set; }
    public string? AuthCode { get; set; }
    public string? Aid { get; set; }
    public string? ReceiptText { get; set; }
    /// <summary>
    /// Stays null when the agent's receipt has no amountCents.
    /// </summary>
    public long? AmountCents { get; set; }
}

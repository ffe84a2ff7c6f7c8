namespace LanlaRo.Hardware.Zvt;

// One payment transaction per PayAsync call.
public interface IPaymentTarget : IDisposable
{
    /// <summary>
    /// Amount is in whole cents, so 12.50 is passed as 1250.
    /// </summary>
    Task<PaymentResult> PayAsync(long amountCents, Action<string>? onIntermediate = null);
    Task AbortAsync();
    Task<bool> ProbeAsync();
}

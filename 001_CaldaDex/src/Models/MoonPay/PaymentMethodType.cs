namespace CaldaDex.Models.MoonPay;

/// <summary>
/// Payment method types supported by MoonPay
/// </summary>
public enum PaymentMethodType
{
    /// <summary>Credit or debit card payment</summary>
    CreditDebitCard,
    
    /// <summary>Bank transfer</summary>
    BankTransfer,
    
    /// <summary>SEPA transfer (Europe)</summary>
    SepaTransfer,
    
    /// <summary>Open banking transfer</summary>
    OpenBanking,
    
    /// <summary>Google Pay</summary>
    GooglePay,
    
    /// <summary>Apple Pay</summary>
    ApplePay,
    
    /// <summary>Samsung Pay</summary>
    SamsungPay,
    
    /// <summary>PIX (Brazil)</summary>
    Pix,
    
    /// <summary>Other payment method</summary>
    Other
}

/*
 * Browser classification categories with explicit values; default(BrowserCategory) is Unknown
 * because Unknown is zero.
 */
namespace Guardian.Core.Models;

public enum BrowserCategory
{
    Unknown = 0,
    General = 1,
    Banking = 2,
    Crypto = 3,
    Payment = 4,
    GiftCard = 5,
    Financial = 6,
    ScarewareSuspect = 7,
    FinancialNormal = 8,
    CryptoLimited = 9,
    BankingLimited = 10,
    PaymentLimited = 11,
    WalletLimited = 12
}

/*
 * Signal kinds with explicit values 0 through 15; RemoteToolDetected is 0, so default(SignalType)
 * is that value rather than a none value.
 */
namespace Guardian.Core.Models;

public enum SignalType
{
    RemoteToolDetected = 0,
    RemoteToolRecentlyInstalled = 1,
    RemoteToolRecentlyLaunched = 2,
    RemoteSessionSuspected = 3,
    RemoteSessionConfirmed = 4,
    FinancialCategoryActive = 5,
    CryptoCategoryActive = 6,
    GiftCardCategoryActive = 7,
    TrustedHelperConfirmed = 8,
    UnknownHelper = 9,
    SuspiciousPageDetected = 10,
    ScarewareDetected = 11,
    SessionProcessObserved = 12,
    FinancialWebsiteObserved = 13,
    BankingEntityObserved = 14,
    LoginPageObserved = 15
}

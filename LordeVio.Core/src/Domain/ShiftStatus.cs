/*
 * Shared domain enums for shift state, payment method and cash movement kinds; the movements keep
 * sale and credit-collection cash and card apart.
 */
namespace LordeVio.Core.Domain;

public enum ShiftStatus
{
    Open,
    Closed
}

public enum PaymentMethod
{
    Cash,
    Card,
    Credit
}

public enum CashMovementType
{
    SaleCash,
    SaleCard,
    CashIn,
    CashOut,
    CreditCollectionCash,
    CreditCollectionCard
}

/*
 * Checks partner lookup by text and partner balances. The balance is derived from sale and return
 * documents plus cash collections in the back-office database.
 */
using LordeVio.Core.Abstractions;
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.BackOffice;

public class PartnerTests
{
    [Fact]
    public async Task Partners_narrow_by_text_and_balance_comes_from_documents_and_cash_moves()
    {
        using var t = new BackOfficeTerminal();
        // A 150.00 credit sale, a 10.00 return and a 40.00 collection.
        t.BackOffice("INSERT INTO Documents(DocType, No, Date, PartyId, GrandTotal) VALUES (20, 'S1', '2026-01-05', @CreditPartyId, 150), (3, 'R1', '2026-01-06', @CreditPartyId, 10)",
            new { CreditPartyId });
        t.BackOffice("INSERT INTO CashMoves(AccountId, Date, Direction, Amount, PartyId, DocNo) VALUES (@CashAccountId, '2026-01-07', 1, 40, @CreditPartyId, 'S1')",
            new { CashAccountId, CreditPartyId });

        var all = await t.Api.GetTerminalPartnersAsync("1", null, default);
        // With no search text both partners come back, the walk-in customer first.
        Assert.Equal(["Perakende Müşteri", CreditPartyTitle], all.Select(p => p.Name));
        var found = Assert.Single(await t.Api.GetTerminalPartnersAsync("1", "0532", default));
        // Balance is 150.00 sale minus 10.00 return minus 40.00 collected, giving 100.00; the list
        // and the live balance call agree.
        Assert.Equal((CreditPartyId.ToString(), 100.00m), (found.Id, found.Balance));

        Assert.Equal(100.00m, await t.Api.GetPartnerLiveBalanceAsync(CreditPartyId.ToString(), default));
        // An unknown partner id gives 404 rather than a zero balance.
        var ex = await Assert.ThrowsAsync<KernelApiException>(() => t.Api.GetPartnerLiveBalanceAsync("999", default));
        Assert.Equal(404, ex.StatusCode);
    }
}

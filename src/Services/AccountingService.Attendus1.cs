/*
 * Posts a customer refund as a balanced journal entry and provides small reporting helpers.
 * Posting the refund checks that the date is not locked, skips refunds that already have an entry,
 * and resolves the fiscal year, settings and accounts. It then adds a two-line entry to the
 * context without saving it. One helper compares an accounting figure with a business figure for a
 * consistency check. Another groups journal lines per account into income-statement details, and
 * private row types hold raw debit/credit sums.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
	/// <summary>
	/// Returns null when the amount is not positive or an entry already exists for this refund, so
	/// repeated calls do not post twice; the caller must save the context.
	/// </summary>
	public static async Task<JournalEntry?> PostRefundEntryAsync(Refund refund, CreditNote creditNote, Sale sale, Customer? customer, AppDbContext db, int? userId, string source = "Remboursement")
    {
        if (refund.Montant <= 0) return null;
        AssertDateNotLocked(refund.Date, db);
        if (await HasEntryForSourceAsync("Refund", refund.Id, db)) return null;
        var fy = await EnsureOpenFiscalYearAsync(refund.Date, db);
        var settings = await GetSettingsAsync(db);
        var (treasuryAcc, journalCode, targetAccountNumero) = await ResolveTreasuryAsync(db, refund.Mode, settings, refund.TreasuryAccountId);
        var acc411 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteClient);
        if (treasuryAcc == null || acc411 == null) throw new InvalidOperationException($"Compte de trésorerie ({targetAccountNumero}) ou compte client introuvable.");
        // Rounded to whole currency units before posting, e.g. 1500.6 becomes 1501.
        decimal montant = Math.Round(refund.Montant);
        string numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, refund.Date.Year);
        string clientNom = customer?.Nom ?? sale.ClientAffiche;

        // Debits the customer account and credits the treasury account with the same amount; the
        // piece uses the trimmed refund reference, or the credit note number when the reference is
        // blank.
        var entry = new JournalEntry{Numero=numero, Date=refund.Date, JournalCode=journalCode, Piece=!string.IsNullOrWhiteSpace(refund.Reference)?refund.Reference.Trim():creditNote.Numero, Libelle=$"Remboursement {refund.Mode} — Avoir {creditNote.Numero} ({clientNom})", FiscalYearId=fy.Id, Source=source, SourceType="Refund", SourceId=refund.Id, CreeParUserId=await ResolveValidUserIdAsync(userId ?? refund.UserId, db), DateCreation=DateTime.Now,
            Lines={new() { AccountId=acc411.Id,TiersType="Client",TiersId=creditNote.CustomerId??sale.CustomerId,TiersNom=clientNom,Libelle="Remboursement avoir "+creditNote.Numero,Debit=montant,Credit=0},
                          new() { AccountId=treasuryAcc.Id,Libelle=$"Décaissement {refund.Mode} (Avoir {creditNote.Numero})",Debit=0,Credit=montant}}};
        // Checked before Add so an unbalanced entry is never tracked.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }

	/// <summary>
	/// Conformity needs exact equality; the gap is absolute, e.g. 1200 against 1000 gives 200.
	/// </summary>
	internal static ConsistencyCheckItem CreateConsistencyItem(string titre, string description, decimal comptable, decimal metier, string libelleMetier) => new(){
			Titre=titre, Description=description, IsConforme=comptable==metier, LibelleComptable="Écriture d'ouverture",
			LibelleMetier=libelleMetier, ValeurComptable=$"{comptable:N0} {AppConfig.Currency}", ValeurMetier=$"{metier:N0} {AppConfig.Currency}", Ecart=$"{Math.Abs(comptable-metier):N0} {AppConfig.Currency}" };

    /// <summary>
    /// Holds debit and credit totals per account as long values.
    /// </summary>
    private sealed class LedgerSumRow
    {
        public int AccountId    { get; set; }
        public long D           { get; set; }
        public long C           { get; set; }
    }

    private sealed class MonthlyClassSumRow
    {
        public int  Mois   { get; set; }
        public int  Classe { get; set; }
        public long D      { get; set; }
        public long C      { get; set; }
    }

    private sealed record ClosingMovement(int Id, int ProductId, int? VariantId, DateTime Date, decimal Variation, decimal StockApres, decimal PrixAchatUnitaire, decimal PumpApres, string MotifCode);

	internal static List<IncomeStatementAccountDetail> ConvertToDetailList(List<JournalLine> sourceLines, bool isCreditNormal)
	{
		// The sign follows the account's normal side: with isCreditNormal, credits 500 and debits
		// 100 give 400. Each line's Account must be loaded, and results are ordered by account
		// number.
		var list = sourceLines.GroupBy(l => l.AccountId).Select(g => new IncomeStatementAccountDetail{
			Numero=g.First().Account.Numero, Libelle=g.First().Account.Libelle, Montant=isCreditNormal?g.Sum(l=>l.Credit-l.Debit):g.Sum(l=>l.Debit-l.Credit) }).OrderBy(d=>d.Numero).ToList();
		return list;
	}
}

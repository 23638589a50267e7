/*
 * Immutable records carry bank import data: a preview of parsed rows with counts, a batch outcome,
 * a scored match between a bank row and a money record, and a job cost line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorvoVan.Core
{
    public sealed record BankImportPreview(string SourcePath,string FileName,string AccountIdentity,int HeaderRow,IReadOnlyList<BankMapping> Mappings,SignedAmountConvention Convention,IReadOnlyList<BankPreviewRow> Rows,int RowsRead,int Ready,int Invalid,int PossibleDuplicates);
    public sealed record BankImportResult(Guid BatchId,int RowsRead,int Imported,int Duplicates,int Invalid);
    public sealed record BankMatchSuggestion(Guid BankRowId,Guid MoneyRecordId,int Score,string Confidence,IReadOnlyList<string> ReasonCodes,string CandidateLabel,DateOnly Date,decimal Amount)
    {
        /// <summary>
        /// Several codes share one phrase and Distinct drops the repeats, so DATE_WITHIN_1_DAY plus
        /// DATE_SAME_DAY yields "Date matches", "Date is close"; unknown codes become "Possible
        /// match".
        /// </summary>
        public IReadOnlyList<string> HumanReasons => ReasonCodes.Select(x=>x switch{"EXACT_AMOUNT"=>"Amount matches","DATE_SAME_DAY"=>"Date matches","DATE_WITHIN_1_DAY" or "DATE_WITHIN_3_DAYS" or "DATE_WITHIN_7_DAYS"=>"Date is close","SUPPLIER_NAME_MATCH" or "CUSTOMER_NAME_MATCH" or "INVOICE_NUMBER_IN_DESCRIPTION"=>"Description looks similar","EXACT_REFERENCE"=>"Reference matches",_=>"Possible match"}).Distinct().ToList();
    }
    public sealed record JobCostRow(DateOnly Date,string SupplierOrDescription,string Category,decimal Amount,bool HasReceipt);
}

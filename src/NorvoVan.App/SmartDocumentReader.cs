/*
 * Reads a document through the local reader, takes the text of its lines, and runs two
 * interpreters over the same lines: one yields a single import proposal, the other a batch
 * proposal. Both come back together with the raw read result.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class SmartDocumentReader {
 private readonly LocalDocumentReader reader;
 public SmartDocumentReader(IReceiptOcrEngine ocr) : this(new LocalDocumentReader(ocr)) { }
 public SmartDocumentReader(LocalDocumentReader reader){this.reader=reader;}
 /// <summary>
 /// Runs the full detailed read, including the batch interpretation, and returns only the single
 /// proposal.
 /// </summary>
 public async Task<SmartImportProposal> ReadAsync(string path, CancellationToken ct=default)
   => (await ReadDetailedAsync(path,ct)).Single;
 public async Task<SmartDocumentReadResult> ReadDetailedAsync(string path, CancellationToken ct=default) {
  LocalDocumentReadResult d=await reader.ReadAsync(path,true,ct);
  var lines=d.Lines.Select(x=>x.Text).ToList();
  return new(SmartImportInterpreter.Interpret(lines),SmartCustomerListInterpreter.Interpret(lines),d);
 }
}
public sealed record SmartDocumentReadResult(SmartImportProposal Single,SmartImportBatchProposal Batch,LocalDocumentReadResult Document);

/*
 * Builds upcoming document numbers from prefix, zero-padded counter and suffix, and turns an
 * example number into counter options, one per digit run.
 */
using System.Text.RegularExpressions;
namespace NorvoVan.Core;
public sealed record DocumentNumberingConfig(DocumentKind Kind,string Prefix,string Suffix,long NextValue,int Padding,bool Manual){
 /// <summary>
 /// "D"+Padding left-pads with zeros but never truncates, so "INV-", 42, padding 5 gives
 /// "INV-00042".
 /// </summary>
 public string NextNumber=>Manual?"Entered when issuing":Prefix+NextValue.ToString("D"+Padding)+Suffix;
 /// <summary>
 /// Manual numbering gives an empty preview; otherwise three consecutive numbers.
 /// </summary>
 public IReadOnlyList<string> Preview=>Manual?new List<string>():Enumerable.Range(0,3).Select(x=>Prefix+(NextValue+x).ToString("D"+Padding)+Suffix).ToList();
}
public sealed record NumberingCandidate(int SegmentIndex,string Display,long Value,int Padding,string Prefix,string Suffix);
/// <summary>
/// Text around each digit run becomes prefix and suffix, its length the padding: "A-007/24" yields
/// "A-[007]/24" (value 7, padding 3) and "A-007/[24]".
/// </summary>
public static class DocumentNumbering{public static IReadOnlyList<NumberingCandidate> Candidates(string example)=>string.IsNullOrWhiteSpace(example)?Array.Empty<NumberingCandidate>():Regex.Matches(example,"[0-9]+").Select((m,i)=>new NumberingCandidate(i,example[..m.Index]+"["+m.Value+"]"+example[(m.Index+m.Length)..],long.Parse(m.Value),m.Length,example[..m.Index],example[(m.Index+m.Length)..])).ToList();}

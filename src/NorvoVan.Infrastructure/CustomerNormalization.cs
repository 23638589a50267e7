using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
/// <summary>A contact value as entered (Display), its comparable form (Canonical, null when it can't be trusted), its validation and, for phones its PhoneClassification, for websites its domain.</summary>
public sealed record NormalizedContactValue(string? Display,string? Canonical,ValidationState Validation,string? Classification);
/// <summary>The rules duplicate detection and search rest on: two values are the same when their Canonical forms are equal.</summary>
public static partial class CustomerNormalization
{
 /// <summary>
 /// Blank input yields no display or canonical form and asks for review rather than being marked
 /// invalid.
 /// </summary>
 static NormalizedContactValue Empty=>new(null,null,ValidationState.UnknownNeedsReview,null);
 /// <summary>
 /// The parsed address must equal the trimmed text, so forms such as a display name with an address
 /// in angle brackets are rejected. The pattern also requires a dot and a final label of at least
 /// two characters.
 /// </summary>
 public static NormalizedContactValue Email(string? value){if(string.IsNullOrWhiteSpace(value))return Empty;var display=value.Trim();return MailAddress.TryCreate(display,out var parsed)&&parsed.Address==display&&EmailPattern().IsMatch(display)?new(display,display.ToLowerInvariant(),ValidationState.ValidFormat,null):new(display,null,ValidationState.InvalidFormat,null);}
 /// <summary>UK numbers compare in national form (07700900123); others in international dialling form (0033...). Both are digits only, so a typed search matches them.</summary>
 public static NormalizedContactValue Phone(string? value)
 {
  // Spaces, brackets, dots and hyphens are removed first, so "+44 (0)7700-900123" becomes
  // "+4407700900123".
  if(string.IsNullOrWhiteSpace(value))return Empty;var display=value.Trim();var compact=PhoneSeparators().Replace(display,"");
  // Zeros after +44 or 0044 are trimmed before one "0" is added back, e.g. "+4407700900123"
  // becomes "07700900123". Any other "+" becomes the "00" dialling prefix.
  if(compact.StartsWith("+44"))compact="0"+compact[3..].TrimStart('0');else if(compact.StartsWith("0044"))compact="0"+compact[4..].TrimStart('0');else if(compact.StartsWith('+'))compact="00"+compact[1..];
  if(compact.Length==0||!compact.All(char.IsAsciiDigit)||!compact.StartsWith('0'))return new(display,null,ValidationState.InvalidFormat,nameof(PhoneClassification.InvalidFormat));
  // International numbers must be 10 to 17 characters, counting the leading "00".
  if(compact.StartsWith("00"))return compact.Length is >=10 and <=17?new(display,compact,ValidationState.ValidFormat,nameof(PhoneClassification.International)):new(display,null,ValidationState.InvalidFormat,nameof(PhoneClassification.InvalidFormat));
  if(compact.Length is <10 or >11)return new(display,null,ValidationState.InvalidFormat,nameof(PhoneClassification.InvalidFormat));
  if(compact.StartsWith("07")&&compact.Length==11)return new(display,compact,ValidationState.ValidFormat,nameof(PhoneClassification.UkMobile));
  // Indexing compact[1] is in range because the UK length check has already required 10 or 11
  // digits.
  if(compact[1] is '1' or '2' or '3')return new(display,compact,ValidationState.ValidFormat,nameof(PhoneClassification.UkLandline));
  // Other UK prefixes keep a canonical form for matching but are flagged for review.
  return new(display,compact,ValidationState.UnknownNeedsReview,nameof(PhoneClassification.Unknown));
 }
 /// <summary>Canonical is the https address without "www."; Classification is its domain.</summary>
 public static NormalizedContactValue Website(string? value)
 {
  // Text without a scheme is read as https.
  if(string.IsNullOrWhiteSpace(value))return Empty;var display=value.Trim();var text=display.Contains("://")?display:"https://"+display;
  if(!Uri.TryCreate(text,UriKind.Absolute,out var uri)||uri.Scheme is not ("http" or "https")||!uri.Host.Contains('.')||uri.Host.StartsWith('.')||uri.Host.EndsWith('.'))return new(display,null,ValidationState.InvalidFormat,null);
  var domain=uri.IdnHost.ToLowerInvariant();if(domain.StartsWith("www."))domain=domain[4..];
  // http and https canonicalise the same. Query and fragment are dropped, so addresses differing
  // only there count as duplicates.
  return new(display,"https://"+domain+uri.AbsolutePath.TrimEnd('/'),ValidationState.ValidFormat,domain);
 }
 /// <summary>UK postcodes: Display "SW1A 1AA", Canonical "SW1A1AA".</summary>
 public static NormalizedContactValue Postcode(string? value){if(string.IsNullOrWhiteSpace(value))return Empty;var display=value.Trim();var compact=Regex.Replace(display,@"\s+","").ToUpperInvariant();return PostcodePattern().IsMatch(compact)?new(compact[..^3]+" "+compact[^3..],compact,ValidationState.ValidFormat,null):new(display,null,ValidationState.InvalidFormat,null);}
 /// <summary>Lower case, "&amp;" read as "and", accents and punctuation dropped, spaces collapsed.</summary>
 public static string ComparisonName(string? value)
 {
  // FormD splits an accented letter into its base letter and a separate mark, so the mark can be
  // skipped. For example, "Café & Co." becomes "cafe and co".
  if(string.IsNullOrWhiteSpace(value))return string.Empty;var text=value.Replace("&"," and ").Normalize(NormalizationForm.FormD);var b=new StringBuilder();
  // Punctuation becomes a space rather than being removed, so "A.B" compares as "a b".
  foreach(var ch in text){if(CharUnicodeInfo.GetUnicodeCategory(ch)==UnicodeCategory.NonSpacingMark)continue;b.Append(char.IsLetterOrDigit(ch)?char.ToLowerInvariant(ch):' ');}
  return string.Join(' ',b.ToString().Split(' ',StringSplitOptions.RemoveEmptyEntries));
 }
 [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$")] private static partial Regex EmailPattern();
 [GeneratedRegex(@"[\s().\-]")] private static partial Regex PhoneSeparators();
 [GeneratedRegex(@"^(GIR0AA|[A-Z]{1,2}[0-9][A-Z0-9]?[0-9][A-Z]{2})$")] private static partial Regex PostcodePattern();
}

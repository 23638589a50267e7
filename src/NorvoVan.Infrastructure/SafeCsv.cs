namespace NorvoVan.Infrastructure;
/// <summary>One CSV cell: a value a spreadsheet would run as a formula (= + - @ tab or return first) and is not a number is prefixed with an apostrophe, and the cell is quoted when it holds a comma, quote or line break.</summary>
public static class SafeCsv
{
 public static string Cell(string? value){var text=value??string.Empty;if(text.Length>0&&text[0] is '=' or '+' or '-' or '@' or '\t' or '\r'&&!decimal.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _))text="'"+text;return text.IndexOfAny([',','"','\r','\n'])>=0?"\""+text.Replace("\"","\"\"")+"\"":text;}
}

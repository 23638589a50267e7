/*
 * Reports whether a draft can be issued, turning each missing requirement into readable text.
 */
namespace NorvoVan.Core;
public sealed record DocumentRequirement(string Code,string Message);
public sealed record DocumentReadiness(bool CanIssue,IReadOnlyList<DocumentRequirement> Requirements){
 public string DisplayState=>CanIssue?"Ready to Issue":"Draft — Needs Details";
 /// <summary>
 /// Two requirements give "2 required details are still missing:", a blank line, then one bullet
 /// per message.
 /// </summary>
 public string Summary=>CanIssue?"This draft is ready to issue.":$"{Requirements.Count} required {(Requirements.Count==1?"detail is":"details are")} still missing:\n\n• "+string.Join("\n• ",Requirements.Select(x=>x.Message));
}

/*
 * Derives every local storage location from a single root folder. Under fixes the subfolder names,
 * and ForCurrentUser applies them beneath the user's local application data. Derived file paths,
 * such as the database and the protected key files, hang off those folders. EnsureDirectories
 * creates the folders before use.
 */
namespace NorvoVan.Infrastructure;
public sealed record LocalPaths(string Root,string DatabaseDirectory,string LogsDirectory,string AttachmentsDirectory,string BackupsDirectory,string TempDirectory,string SecurityDirectory)
{
    public string DatabasePath=>Path.Combine(DatabaseDirectory,"office.db");
    /// <summary>
    /// Gives a root of LocalApplicationData\WeltaLia\NorvoVan.
    /// </summary>
    public static LocalPaths ForCurrentUser()=>Under(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WeltaLia","NorvoVan"));
    public string ProtectedWorkspaceKeyPath=>Path.Combine(SecurityDirectory,"workspace-key.dpapi");public string ProtectedRecoveryKeyPath=>Path.Combine(SecurityDirectory,"recovery-key.dpapi");
    public static LocalPaths Under(string root)=>new(root,Path.Combine(root,"Data"),Path.Combine(root,"Logs"),Path.Combine(root,"Attachments"),Path.Combine(root,"Backups"),Path.Combine(root,"Temp"),Path.Combine(root,"Security"));
    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that exists, so repeated calls are
    /// harmless. Root itself is made only as a parent.
    /// </summary>
    public void EnsureDirectories(){foreach(var d in new[]{DatabaseDirectory,LogsDirectory,AttachmentsDirectory,BackupsDirectory,TempDirectory,SecurityDirectory})Directory.CreateDirectory(d);}
}

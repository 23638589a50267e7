/*
 * Checks two startup pieces against temporary folders: the guard that allows one holder per data
 * root, and the rolling file logger. The guard test disposes the first holder before acquiring
 * again, which shows the hold lasts only as long as the returned object.
 */
using Microsoft.Extensions.Logging;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class StartupTests
{
    [Fact]
    public void OneInstancePerDataRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "NorvoVan.devdata-" + Guid.NewGuid().ToString("N"));
        using (var first = WorkspaceInstanceGuard.TryAcquire(root))
        {
            Assert.NotNull(first);
            // A trailing separator names the same root, so this second attempt gets null.
            Assert.Null(WorkspaceInstanceGuard.TryAcquire(root + Path.DirectorySeparatorChar));
            using var other = WorkspaceInstanceGuard.TryAcquire(root + "-other");
            Assert.NotNull(other);
        }
        using var again = WorkspaceInstanceGuard.TryAcquire(root);
        Assert.NotNull(again);
    }

    [Fact]
    public void LoggedWarningLandsInTodaysFile()
    {
        using var w = new Workspace();
        using (var provider = new RollingFileLoggerProvider(w.Paths.LogsDirectory))
            provider.CreateLogger("NorvoVan.App").LogWarning("Automatic backup failed with reason {ReasonCode}", "IOException");
        // The file name uses the local date from DateTimeOffset.Now. The {ReasonCode} placeholder
        // is expected rendered with its value.
        var file = Path.Combine(w.Paths.LogsDirectory, $"office-{DateTimeOffset.Now:yyyy-MM-dd}.log");
        Assert.Contains("Automatic backup failed with reason IOException", File.ReadAllText(file));
    }
}

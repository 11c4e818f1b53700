/*
 * Stores the database path given at construction; InitializeAsync does no work and returns an
 * already completed task.
 */
namespace TVChannelStudio.App.Data;

public sealed class DatabaseService
{
    public DatabaseService(string databasePath)
    {
        DatabasePath = databasePath;
    }

    public string DatabasePath { get; }

    public Task InitializeAsync() => Task.CompletedTask;
}

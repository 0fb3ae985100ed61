/*
 * Holds the one current project for the whole application and raises CurrentProjectChanged when it
 * is replaced or cleared; the event sender is null because the class is static.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Application-scoped source of truth for project context.
/// </summary>
public static class CurrentProjectService
{
    private static Project? currentProject;

    public static Project? CurrentProject
    {
        get => currentProject;
        private set
        {
            // Setting the same instance again raises no event, while a different instance still
            // does even if it compares equal.
            if (ReferenceEquals(currentProject, value))
            {
                return;
            }

            currentProject = value;
            CurrentProjectChanged?.Invoke(null, currentProject);
        }
    }

    public static bool HasCurrentProject => CurrentProject != null;

    public static event EventHandler<Project?>? CurrentProjectChanged;

    public static void SetCurrentProject(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        CurrentProject = project;
    }

    public static void Clear()
    {
        CurrentProject = null;
    }
}

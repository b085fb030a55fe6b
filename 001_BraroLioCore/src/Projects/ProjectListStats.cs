namespace BraroLio.Core.Projects;

public sealed record ProjectListStats(
    int Projects,
    int Todos,
    int Notes);

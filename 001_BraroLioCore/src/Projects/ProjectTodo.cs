/*
 * A to-do entry linked to a project through its ProjectId string, with a done flag and an optional
 * completion time.
 */
using System;

namespace BraroLio.Core.Projects;

public sealed class ProjectTodo
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string ProjectId { get; set; } = "";

    public string Content { get; set; } = "";

    public bool IsDone { get; set; }

    /// <summary>
    /// Unlike Id, neither timestamp has an initializer, so both stay DateTime.MinValue until set.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? CompletedAt { get; set; }
}

/*
 * Wraps one warning message string, empty by default.
 */
namespace BraroLio.Core.Models;

public sealed class AnalysisWarning
{
    public string Message { get; set; } = "";
}

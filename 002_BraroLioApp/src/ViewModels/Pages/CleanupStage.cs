/*
 * Cleanup flow stages in order: preview, cleaning, done; Preview is zero.
 */
namespace BraroLio.App.ViewModels.Pages;

public enum CleanupStage { Preview, Cleaning, Done }

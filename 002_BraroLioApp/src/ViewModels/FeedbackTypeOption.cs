/*
 * Pairs a stored feedback type value with its display label.
 */
namespace BraroLio.App.ViewModels;

public sealed record FeedbackTypeOption(string Value, string Label);

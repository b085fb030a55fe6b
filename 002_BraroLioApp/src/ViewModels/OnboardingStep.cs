/*
 * Onboarding steps in declared order: privacy, then projects, then ready.
 */
namespace BraroLio.App.ViewModels;

public enum OnboardingStep
{
    Privacy,
    Projects,
    Ready,
}

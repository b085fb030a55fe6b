/*
 * Exposes whether confirmation is allowed, plus an event signalling CanConfirm changes.
 */
namespace BraroLio.App.ViewModels.Pages
{
    public interface IConfirmationValidatable
    {
        bool CanConfirm { get; }
        event EventHandler? CanConfirmChanged;
    }
}

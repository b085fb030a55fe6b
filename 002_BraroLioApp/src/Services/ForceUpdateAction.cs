/*
 * Result of ShowForceUpdateAsync: quit the app or open the store.
 */
namespace BraroLio.App.Services;

public enum ForceUpdateAction
{
    Exit,
    GoToStore,
}

/*
 * Wraps one Steam asset spec as a selectable list entry and hands selection changes and preview
 * requests to callbacks supplied by its owner, so the item itself keeps only its two flags.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.Imaging;

namespace BraroLio.App.ViewModels.Pages
{
    public sealed partial class SteamSlotOptionItem : ObservableObject
    {
        private readonly Action<SteamSlotOptionItem, bool> _onSelectedChanged;
        private readonly Action<SteamAssetSlot> _onPreviewRequested;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isPreviewActive;

        public SteamSlotOptionItem(
            SteamAssetSpec spec,
            bool isSelected,
            Action<SteamSlotOptionItem, bool> onSelectedChanged,
            Action<SteamAssetSlot> onPreviewRequested)
        {
            Spec = spec;
            // Sets the backing field rather than IsSelected, so building an item does not run the
            // selection callback.
            _isSelected = isSelected;
            _onSelectedChanged = onSelectedChanged;
            _onPreviewRequested = onPreviewRequested;
        }

        public SteamAssetSpec Spec { get; }

        public SteamAssetSlot Slot => Spec.Slot;

        public string DisplayName => Spec.DisplayName;
        public string ShortLabel => Spec.ShortLabel;
        public string DimensionsText => Spec.DimensionsText;
        public string UsageSummary => Spec.UsageSummary;

        [RelayCommand]
        private void SelectPreview()
        {
            // Requests a preview of this slot directly, leaving IsPreviewActive unchanged.
            _onPreviewRequested(Slot);
        }

        partial void OnIsSelectedChanged(bool value)
        {
            // Runs only when the value actually changes and passes the new value, so setting the
            // same value again never reaches the owner.
            _onSelectedChanged(this, value);
        }

        partial void OnIsPreviewActiveChanged(bool value)
        {
            // Only a change to true raises a preview request; setting it to false notifies no one.
            if (value)
            {
                _onPreviewRequested(Slot);
            }
        }
    }
}

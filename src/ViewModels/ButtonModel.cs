/*
 * Holds one button's editable state as observable properties and keeps its icon image in step with
 * the icon name and action. Setting ActionValue to a path-like value extracts an icon from that
 * file, shows it and stores it in IconName as a base64 PNG data URI. Setting IconName to such a
 * data URI decodes it back into IconImage. A flag skips that decode while the extraction itself
 * writes IconName.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using StreamDockWinUI.Services;
using System.Windows.Media;

namespace StreamDockWinUI.ViewModels
{
    public partial class ButtonModel : ObservableObject
    {
        // True if the button has been customized away from the blank default.
        public bool IsConfigured => 
            !string.IsNullOrWhiteSpace(ActionType) && ActionType != "NONE" ||
            !string.IsNullOrWhiteSpace(Label) ||
            (!string.IsNullOrWhiteSpace(IconName) && IconName != "none" && IconName != "default") ||
            (!string.IsNullOrWhiteSpace(BackgroundColor) && !BackgroundColor.Equals("#1E1E2E", StringComparison.OrdinalIgnoreCase) && !BackgroundColor.Equals("#1A1B26", StringComparison.OrdinalIgnoreCase));
        [ObservableProperty]
        private string _id = string.Empty;
        [ObservableProperty]
        private string _profileId = "prof-default";
        [ObservableProperty]
        private int _position;

        [ObservableProperty]
        private string _label = string.Empty;

        [ObservableProperty]
        private string _iconName = "default";

        [ObservableProperty]
        private ImageSource? _iconImage;

        [ObservableProperty]
        private string _backgroundColor = "#1E1E2E";

        [ObservableProperty]
        private string _actionType = "NONE";

        [ObservableProperty]
        private string _actionValue = "CTRL+SHIFT+M";
        
        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isMoving;

        /// <summary>
        /// Set only while TryExtractIcon assigns IconName, so OnIconNameChanged does not re-decode
        /// the string just built from IconImage.
        /// </summary>
        private bool _suppressIconNameDecode;

        public ButtonModel(int position, string label)
        {
            // Fields are assigned directly, so no change callbacks run here; position 3 gives the
            // id "btn-3".
            _id = $"btn-{position}";
            _position = position;
            _label = label;
        }

        /// <summary>
        /// Trims whitespace and then quotes before checking, so "\"C:\\app.exe\"" counts as a path,
        /// while the default "CTRL+SHIFT+M" has no slash and no listed extension and does not.
        /// </summary>
        private static bool LooksLikeFilePath(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var v = value.Trim().Trim('"');
            return v.Contains('\\') || v.Contains('/') ||
                   v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                   v.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                   v.EndsWith(".url", StringComparison.OrdinalIgnoreCase) ||
                   v.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ||
                   v.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Either extracts and persists an icon from a path-like value, or falls back to decoding
        /// an existing data-URI IconName.
        /// </summary>
        public void TryExtractIcon(string? path)
        {
            if (LooksLikeFilePath(path))
            {
                var bitmapOriginal = IconExtractor.ExtractBitmapFromFile(path!);
                if (bitmapOriginal != null)
                {
                    IconImage = bitmapOriginal;
                    // Persist icon to IconName so it's saved with the button
                    var base64 = IconExtractor.BitmapSourceToBase64Png(bitmapOriginal);
                    if (!string.IsNullOrEmpty(base64))
                    {
                        _suppressIconNameDecode = true;
                        try { IconName = base64; }
                        finally { _suppressIconNameDecode = false; }
                    }
                    // Returning here keeps the fallback decode from running after a successful
                    // extraction.
                    return;
                }
            }

            // Otherwise try parsing IconName if it's base64 and IconImage is currently empty
            if (IconImage == null && !string.IsNullOrWhiteSpace(IconName) && IconName.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase))
            {
                // This decode runs only when no image is shown yet, so an existing IconImage is
                // never overwritten here.
                IconImage = IconExtractor.Base64PngToImageSource(IconName);
            }
        }

        partial void OnIconNameChanged(string value)
        {
            if (_suppressIconNameDecode) return;
            // If the IconName was stored as base64, re-decode it so
            // after a profile save+reload the icon is restored.
            if (!string.IsNullOrWhiteSpace(value) &&
                value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase))
            {
                var decoded = IconExtractor.Base64PngToImageSource(value);
                // If decoding fails, the previous IconImage stays in place.
                if (decoded != null) IconImage = decoded;
            }
        }

        partial void OnActionValueChanged(string value)
        {
            // Only path-like values trigger extraction, so key combinations such as "CTRL+SHIFT+M"
            // leave the icon unchanged.
            if (LooksLikeFilePath(value))
            {
                TryExtractIcon(value);
            }
        }
    }
}

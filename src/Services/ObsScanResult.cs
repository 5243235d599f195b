using System.Collections.Generic;

namespace StreamDockWinUI.Services
{
    /// <summary>
    /// Result of ObsWebSocketClient.ScanAsync: the scenes and sources found in OBS.
    /// </summary>
    public class ObsScanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string CurrentScene { get; set; } = string.Empty;
        public List<ObsPresetItem> Scenes { get; set; } = new();
        public List<ObsPresetItem> Sources { get; set; } = new();
    }

    /// <summary>
    /// One scene or source found by a scan, with the look and action of the button it offers.
    /// </summary>
    public class ObsPresetItem
    {
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string ActionValue { get; set; } = string.Empty;
        public string IconEmoji { get; set; } = string.Empty;
        public string AccentColor { get; set; } = string.Empty;
        public string ButtonLabel { get; set; } = string.Empty;
        public string ButtonIconName { get; set; } = string.Empty;
        public string ButtonBgColor { get; set; } = string.Empty;
    }
}

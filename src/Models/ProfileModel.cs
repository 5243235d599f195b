/*
 * Holds one profile's id, name, default flag, optional auto-switch process, icon and background
 * colour; the toolkit generates a notifying public property for each underscored field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace StreamDockWinUI.Models;

/// <summary>
/// 配置文件数据模型
/// </summary>
public partial class ProfileModel : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string? _autoSwitchProcess;

    [ObservableProperty]
    private bool _isDefault;

    [ObservableProperty]
    private string _iconName = "home";  // 图标名

    [ObservableProperty]
    private string _backgroundColor = "#1E1E2E";  // 背景颜色

    public ProfileModel()
    {
    }

    public ProfileModel(string id, string name)
    {
        // Sets the backing fields directly, so construction raises no property-changed
        // notifications.
        _id = id;
        _name = name;
    }
}

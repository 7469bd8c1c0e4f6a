/*
 * Provides a WinUI settings page that works through the shared MainViewModel and a CeoService for
 * server choice and admin token, plus theme, account, update and deletion actions. The constructor
 * copies current service and view-model state into the controls. The _ceoServerInit flag makes the
 * server handler ignore that initial selection, so opening the page does not write a server choice
 * back. After each action, the page refreshes its status text from the service or shows the
 * returned error.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DralaDor.App.ViewModels;
using DralaDor.Api.Ceo;

namespace DralaDor.App.Views;

public sealed partial class SettingsPage : Page
{
    public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();
    /// <summary>
    /// True only while the constructor sets CeoServerChoice, so CeoServer_Changed skips that
    /// programmatic selection change.
    /// </summary>
    bool _ceoServerInit;

    public SettingsPage()
    {
        InitializeComponent();
        // IndexOf returns -1 for a stored theme not in Themes, and Math.Max turns that into index
        // 0, "Default".
        ThemeChoice.SelectedIndex = Math.Max(0, Array.IndexOf(Themes, VM.Theme));
        UpdateCeoTokenStatus();
        var ceo = App.Services.GetRequiredService<Services.CeoService>();
        _ceoServerInit = true;
        // Index 0 means the service picks the server itself; a manual Cn maps to 1 and a manual Gl
        // maps to 2.
        CeoServerChoice.SelectedIndex = ceo.ServerIsManual
            ? (ceo.Server == CeoServer.Cn ? 1 : 2)
            : 0;
        _ceoServerInit = false;
        UpdateCeoServerStatus();
    }

    void UpdateCeoServerStatus()
    {
        var ceo = App.Services.GetRequiredService<Services.CeoService>();
        CeoServerStatus.Text = $"当前使用：{(ceo.Server == CeoServer.Cn ? "cn-server.example（中国大陆）" : "global-server.example（海外）")}。网络不通时会自动改用另一台服务器重试一次。";
    }

    void CeoServer_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ceoServerInit) return;
        var ceo = App.Services.GetRequiredService<Services.CeoService>();
        switch (CeoServerChoice.SelectedIndex)
        {
            // Index 0 hands the choice back to the service through ResetServer instead of fixing a
            // server.
            case 0: ceo.ResetServer(); break;
            case 1: ceo.SetServer(CeoServer.Cn); break;
            case 2: ceo.SetServer(CeoServer.Gl); break;
        }
        UpdateCeoServerStatus();
    }

    static readonly string[] Themes = ["Default", "Light", "Dark"];

    void UpdateCeoTokenStatus()
    {
        var ceo = App.Services.GetRequiredService<Services.CeoService>();
        CeoTokenStatus.Text = ceo.IsAdmin
            ? $"已设置管理员令牌（{AdminTokenStore.Mask(ceo.Token.Get())}）"
            : "未设置";
    }

    async void CeoTokenSave_Click(object sender, RoutedEventArgs e)
    {
        var ceo = App.Services.GetRequiredService<Services.CeoService>();
        var err = await ceo.SaveTokenAsync(CeoTokenBox.Password);
        // The password box is emptied whether the save succeeded or returned an error.
        CeoTokenBox.Password = "";
        // A non-null err is shown in place of the status; otherwise the status is rebuilt from the
        // service.
        if (err != null) CeoTokenStatus.Text = err; else UpdateCeoTokenStatus();
    }

    void CeoTokenClear_Click(object sender, RoutedEventArgs e)
    {
        var err = App.Services.GetRequiredService<Services.CeoService>().ClearToken();
        if (err != null) CeoTokenStatus.Text = err; else UpdateCeoTokenStatus();
    }

    void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, so the guard keeps Themes from being
        // indexed out of range.
        if (ThemeChoice.SelectedIndex >= 0) VM.Theme = Themes[ThemeChoice.SelectedIndex];
    }

    async void Login_Click(object sender, RoutedEventArgs e) => await LoginUi.ShowAsync(XamlRoot, VM);

    async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        // Account details are re-read only after the sync completes.
        await VM.Account.SyncAsync();
        await VM.Account.RefreshMeAsync();
    }

    async void Logout_Click(object sender, RoutedEventArgs e) => await VM.Account.SignOutAsync();

    async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateRing.IsActive = true;
        UpdateStatus.Text = "正在检查更新…";
        try
        {
            UpdateStatus.Text = await App.Services.GetRequiredService<Services.UpdateService>().CheckManuallyAsync(XamlRoot);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            CheckUpdateRing.IsActive = false;
        }
    }

    async void Delete_Click(object sender, RoutedEventArgs e)
    {
        await LoginUi.ConfirmDeleteAsync(XamlRoot, VM);
    }
}

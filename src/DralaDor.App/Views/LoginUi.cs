/*
 * Builds two modal dialogs in code: a sign-in/registration form and an account-deletion
 * confirmation. Both pass their input to vm.Account, which returns null on success or an error
 * message that is shown in the red text block. Each button handler takes a deferral and sets
 * Cancel first, so the dialog stays open while the call is awaited. On success it clears Cancel,
 * completes the deferral and hides the dialog.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DralaDor.App.ViewModels;

namespace DralaDor.App.Views;

/// <summary>邮箱+密码登录/注册的模态弹窗。</summary>
public static class LoginUi
{
    /// <summary>
    /// Completes only once the dialog has closed, whether by successful sign-in, successful
    /// registration or Cancel.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, MainViewModel vm)
    {
        var email = new TextBox { Header = "邮箱", PlaceholderText = "name@example.com", InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) } } };
        var pw = new PasswordBox { Header = "密码（至少 8 位）" };
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 10, Width = 340 };
        panel.Children.Add(new TextBlock { Text = "登录后可在多台设备间同步收藏、最近播放（最多 500 首）和续播位置。歌单只保存在本机。不登录也能使用全部功能。", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        panel.Children.Add(email);
        panel.Children.Add(pw);
        panel.Children.Add(error);
        var dialog = new ContentDialog
        {
            Title = "登录（云同步收藏/历史）",
            Content = panel,
            XamlRoot = root,
            PrimaryButtonText = "登录",
            SecondaryButtonText = "注册新账号",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The deferral holds the dialog's close decision until the awaited call returns; every
            // path, including the early validation return, must complete it.
            var deferral = args.GetDeferral();
            args.Cancel = true;
            // Sign-in only needs an '@' and a non-empty password, while registration needs at
            // least 8 characters; for example "a@b" with password "x" passes here but fails the
            // register check.
            if (!email.Text.Contains('@') || pw.Password.Length < 1) { error.Text = "请输入邮箱和密码"; deferral.Complete(); return; }
            error.Text = "正在登录…";
            // Both action buttons are disabled during the request so a second sign-in or
            // registration cannot start while one is pending.
            d.IsPrimaryButtonEnabled = d.IsSecondaryButtonEnabled = false;
            var err = await vm.Account.SignInAsync(email.Text.Trim(), pw.Password, register: false);
            d.IsPrimaryButtonEnabled = d.IsSecondaryButtonEnabled = true;
            // A null result means success, so Cancel is cleared and the dialog is allowed to
            // close.
            if (err is null) { args.Cancel = false; }
            else error.Text = err;
            deferral.Complete();
            if (err is null) d.Hide();
        };
        dialog.SecondaryButtonClick += async (d, args) =>
        {
            var deferral = args.GetDeferral();
            args.Cancel = true;
            if (!email.Text.Contains('@') || pw.Password.Length < 8) { error.Text = "请输入有效邮箱和至少 8 位密码"; deferral.Complete(); return; }
            error.Text = "正在注册…";
            d.IsPrimaryButtonEnabled = d.IsSecondaryButtonEnabled = false;
            // Same flow as sign-in, but with register: true.
            var err = await vm.Account.SignInAsync(email.Text.Trim(), pw.Password, register: true);
            d.IsPrimaryButtonEnabled = d.IsSecondaryButtonEnabled = true;
            if (err is null) { args.Cancel = false; }
            else error.Text = err;
            deferral.Complete();
            if (err is null) d.Hide();
        };
        await dialog.ShowAsync();
    }

    /// <summary>注销账号：输入密码确认；成功后关闭弹窗。</summary>
    public static async Task ConfirmDeleteAsync(XamlRoot root, MainViewModel vm)
    {
        var pw = new PasswordBox { Header = "输入密码确认" };
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 10, Width = 340 };
        panel.Children.Add(new TextBlock { Text = "注销后，服务器上的账号、收藏、播放历史和续播记录将被永久删除，所有设备会退出登录。本机上的数据会保留。此操作不可撤销。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(pw);
        panel.Children.Add(error);
        var dialog = new ContentDialog
        {
            Title = "注销账号",
            Content = panel,
            XamlRoot = root,
            PrimaryButtonText = "永久注销",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            var deferral = args.GetDeferral();
            args.Cancel = true;
            // The password is sent without local checks, and the returned message alone decides
            // whether the dialog closes.
            var err = await vm.Account.DeleteAccountAsync(pw.Password);
            if (err is null) { deferral.Complete(); d.Hide(); }
            else { error.Text = err; deferral.Complete(); }
        };
        await dialog.ShowAsync();
    }
}

/*
 * Code-behind for a WinUI page that turns list clicks and per-playlist button clicks into calls on
 * the shared MainViewModel taken from App.Services. Handlers take the clicked Song or Playlist
 * from the click arguments or the sender's DataContext. Rename and delete first ask through a
 * ContentDialog and change the view model only when the primary button is chosen.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DralaDor.App.ViewModels;
using DralaDor.App.Services;
using DralaDor.Core;
using DralaDor.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DralaDor.App.Views;

public sealed partial class MinePage : Page
{
    public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();

    public MinePage() { InitializeComponent(); }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        // The whole ItemsSource goes along with the song, so playback gets the list it was picked
        // from. Clicks on lists not bound to Song items do nothing.
        if (e.ClickedItem is Song s && sender is ListViewBase lv && lv.ItemsSource is IEnumerable<Song> list)
            VM.PlaySong(s, list);
    }

    public Task ShowRenameForFirstAsync()
    {
        var first = VM.Playlists.FirstOrDefault();
        // With no playlists, no dialog is shown and an already completed task is returned.
        if (first == null) return Task.CompletedTask;
        return RenameAsync(first);
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is Playlist p)
            await RenameAsync(p);
    }

    private async Task RenameAsync(Playlist p)
    {
        var box = new TextBox { Text = p.Name };
        // XamlRoot places the dialog on this page's window. The TextBox text is used only if the
        // dialog closes with the primary button.
        var dlg = new ContentDialog { Title = "重命名歌单", Content = box, PrimaryButtonText = "确定", CloseButtonText = "取消", XamlRoot = XamlRoot };
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            VM.RenamePlaylist(p, box.Text);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is Playlist p)
        {
            var dlg = new ContentDialog { Title = $"删除歌单「{p.Name}」？", PrimaryButtonText = "删除", CloseButtonText = "取消", XamlRoot = XamlRoot };
            if (await dlg.ShowAsync() == ContentDialogResult.Primary) VM.DeletePlaylist(p);
        }
    }

    private void RemoveSong_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is Song s) VM.RemoveFromSelectedPlaylist(s);
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await LoginUi.ShowAsync(XamlRoot, VM);
}

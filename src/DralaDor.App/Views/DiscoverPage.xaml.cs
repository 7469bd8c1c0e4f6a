/*
 * Plays a clicked song from a list on this page through the view model taken from the app's
 * service container.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using DralaDor.App.ViewModels;
using DralaDor.Core.Models;

namespace DralaDor.App.Views;

public sealed partial class DiscoverPage : Page
{
    public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();

    public DiscoverPage()
    {
        InitializeComponent();
    }

    void OnItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on anything other than a Song, or in a list whose source isn't a sequence of
        // songs, are ignored.
        if (e.ClickedItem is not Song song) return;
        if (sender is not ListViewBase lvw) return;
        if (lvw.ItemsSource is not IEnumerable<Song> source) return;
        VM.PlaySong(song, source);
    }
}

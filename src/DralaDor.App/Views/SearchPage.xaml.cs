/*
 * Forwards song clicks on the search page to the shared view model, either calling RequestMv or
 * playing the song within its list.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DralaDor.App.ViewModels;
using DralaDor.Core.Models;

namespace DralaDor.App.Views;

public sealed partial class SearchPage : Page {
    /// <summary>
    /// GetRequiredService throws if MainViewModel is not registered.
    /// </summary>
    public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();

    public SearchPage() {
        InitializeComponent();
    }

    void Mv_Click(object sender, RoutedEventArgs e) {
        // Senders without a Song DataContext are ignored.
        if ((sender as FrameworkElement)?.DataContext is Song song) {
            VM.RequestMv(song);
        }
    }

    void OnItemClick(object sender, ItemClickEventArgs e) {
        // Passes the whole ItemsSource with the clicked song, and ignores clicks unless it is an
        // IEnumerable<Song>.
        if (e.ClickedItem is Song song && sender is ListViewBase lv && lv.ItemsSource is IEnumerable<Song> all) {
            VM.PlaySong(song, all);
        }
    }
}

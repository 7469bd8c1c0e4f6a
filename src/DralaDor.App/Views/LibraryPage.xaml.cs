/*
 * Code-behind that gets MainViewModel from App.Services and hands it list clicks: a clicked song
 * is played together with the list's items, and the Mv button asks the view model for that song's
 * MV.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using DralaDor.App.ViewModels;
using DralaDor.Core.Models;

namespace DralaDor.App.Views
{
    public sealed partial class LibraryPage : Page
    {
        public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();

        public LibraryPage() => InitializeComponent();

        private void Mv_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is its row's Song; any other context is ignored.
            if ((sender as FrameworkElement)?.DataContext is Song s) VM.RequestMv(s);
        }

        private void OnItemClick(object sender, ItemClickEventArgs e)
        {
            // Nothing plays unless the list's ItemsSource is an IEnumerable<Song>.
            if (e.ClickedItem is Song s && sender is ListViewBase lv && lv.ItemsSource is IEnumerable<Song> songs)
                VM.PlaySong(s, songs);
        }
    }
}

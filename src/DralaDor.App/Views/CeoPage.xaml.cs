/*
 * Page for submitting song requests and viewing their saved statuses; admins also get a panel to
 * send messages and read a message thread. On navigation it renders the stored requests first. For
 * admins it then starts a timer that polls the thread at CeoThread.PollInterval, and leaving the
 * page stops and drops that timer. Every refresh calls CeoService, then rebuilds the lists from
 * the service's Thread or Requests. API failures appear in InfoBars, and quiet background
 * refreshes hide most of them.
 */
namespace DralaDor.App.Views;

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DralaDor.Api.Ceo;
using DralaDor.App.Services;

public sealed partial class CeoPage : Page
{
    /// <summary>
    /// Resolved from App.Services when the page is constructed, so the container must already be
    /// built by then.
    /// </summary>
    private readonly CeoService _svc = App.Services.GetRequiredService<CeoService>();
    private DispatcherTimer? _poll;

    public CeoPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Read once per navigation, so a change to admin status only shows after navigating here
        // again.
        var admin = _svc.IsAdmin;
        AdminPanel.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = admin ? "给 CEO 发消息 / 点歌" : "点歌";

        // Draws the locally stored requests before any network call, so saved entries appear even
        // if the refresh below fails.
        RenderRequests();

        if (admin)
        {
            // 管理员进来就看消息，不必手点刷新
            _poll = new DispatcherTimer { Interval = CeoThread.PollInterval };
            // Ticks refresh quietly, so a failing poll does not reopen the error bar every
            // interval; unauthorized errors still show.
            _poll.Tick += async (_, _) => await RefreshThreadAsync(quiet: true);
            _poll.Start();
            await RefreshThreadAsync();
        }

        await RefreshRequestsAsync(quiet: true);
    }

    // 离开时停轮询、丢掉计时器
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _poll?.Stop();
        _poll = null;
        base.OnNavigatedFrom(e);
    }

    private static void Show(InfoBar bar, string msg, InfoBarSeverity sev)
    {
        bar.Message = msg;
        bar.Severity = sev;
        bar.IsOpen = true;
    }

    /// <summary>
    /// Counts with CeoClient.Length rather than string.Length, shown against MaxMessage.
    /// </summary>
    private void MessageBox_TextChanged(object s, TextChangedEventArgs e) =>
        MessageCount.Text = $"{CeoClient.Length(MessageBox.Text)}/{CeoClient.MaxMessage}";

    private async void Send_Click(object s, RoutedEventArgs e)
    {
        // Disabled for the whole send so the message cannot be sent twice; finally re-enables it
        // even on failure.
        SendButton.IsEnabled = false;
        try
        {
            await _svc.SendMessageAsync(MessageBox.Text);
            // Cleared only after a successful send, so failed text stays in the box for a retry.
            MessageBox.Text = "";
            Show(AdminInfo, "已发送给 Morgan", InfoBarSeverity.Success);
            await RefreshThreadAsync();
        }
        catch (CeoApiException ex)
        {
            Show(AdminInfo, ex.Message, InfoBarSeverity.Error);
            // Appended after Show so the hint extends the error text already set.
            if (ex.Kind == CeoErrorKind.Unauthorized) AdminInfo.Message += "，请到“设置”重新填写管理员令牌";
        }
        finally { SendButton.IsEnabled = true; }
    }

    private async void Refresh_Click(object s, RoutedEventArgs e) => await RefreshThreadAsync();

    private async Task RefreshThreadAsync(bool quiet = false)
    {
        try
        {
            await _svc.PollThreadAsync();
            // A reply gets a fixed label; any other message uses its SenderNick, or a fixed
            // fallback name when that is null.
            ThreadList.ItemsSource = _svc.Thread.Items.Select(m =>
                $"{(m.IsReply ? "Morgan" : m.SenderNick ?? "Casey")} · {m.Time.ToLocalTime():MM-dd HH:mm}\n{m.Content}").ToList();
            // The count check keeps Items[^1] from indexing an empty list.
            if (ThreadList.Items.Count > 0) ThreadList.ScrollIntoView(ThreadList.Items[^1]);
        }
        catch (CeoApiException ex)
        {
            if (!quiet || ex.Kind == CeoErrorKind.Unauthorized)
                Show(AdminInfo, ex.Message, InfoBarSeverity.Error);
        }
    }

    private async void Submit_Click(object s, RoutedEventArgs e)
    {
        SubmitButton.IsEnabled = false;
        Busy.IsActive = true;
        try
        {
            var rec = await _svc.SubmitSongRequestAsync(PromptBox.Text, ContactBox.Text);
            PromptBox.Text = "";
            ContactBox.Text = "";
            Show(SongInfo, "点歌已提交，状态：" + rec.StatusText, InfoBarSeverity.Success);
            RenderRequests();
        }
        catch (CeoApiException ex)
        {
            Show(SongInfo, ex.Kind == CeoErrorKind.QuotaExceeded
                ? "今天点歌次数已用完（每 24 小时 5 次）"
                : ex.Message, InfoBarSeverity.Error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // These file errors mean the request was accepted but the local record was not
            // written.
            Show(SongInfo, "点歌已提交，但本机记录没能保存：" + ex.Message, InfoBarSeverity.Warning);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
            Busy.IsActive = false;
        }
    }

    private async void RefreshRequests_Click(object s, RoutedEventArgs e) => await RefreshRequestsAsync();

    private async Task RefreshRequestsAsync(bool quiet = false)
    {
        // 离线就显示已保存的状态，别打断
        try { await _svc.RefreshSongRequestsAsync(); }
        catch (CeoApiException ex) { if (!quiet) Show(SongInfo, ex.Message, InfoBarSeverity.Warning); }
        // Runs after a failed refresh too, so the last saved statuses still show.
        RenderRequests();
    }

    // 状态 + 提交时间 + 提示词 + 备注 + 链接
    private void RenderRequests()
    {
        var entries = _svc.Requests.Load();
        // CreateAt is Unix milliseconds shown in local time; the note and song lines are added
        // only when non-empty.
        RequestList.ItemsSource = entries.Select(r =>
            $"{CeoClient.StatusLabel(r.Status)} · {DateTimeOffset.FromUnixTimeMilliseconds(r.CreateAt).ToLocalTime():MM-dd HH:mm}\n{r.Prompt}"
            + (string.IsNullOrEmpty(r.Note) ? "" : $"\n备注：{r.Note}")
            + (string.IsNullOrEmpty(r.SongUrl) ? "" : $"\n歌曲：{r.SongUrl}")).ToList();
        NoRequests.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

/*
 * Shows one knowledge-base article for the signed-in user, along with their read state and quiz
 * result. Navigation supplies the session and article id through KbArticleParameter. ReloadAsync
 * then fetches a knowledge snapshot and Render rebuilds the panels from it. The read button
 * records progress and reloads the page. The quiz and back buttons only raise events, so the
 * hosting frame decides where to go next. One cancellation source, shared by navigation and
 * reloads, ensures that only the newest load can update the page.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class KbArticlePage : Page
{
    public KbArticlePage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    public event Action<long>? QuizRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the earlier session and article in place, and the page still
        // reloads with them.
        if (e.Parameter is KbArticleParameter parameter)
        {
            _session = parameter.Session;
            _articleId = parameter.ArticleId;
        }

        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancels an in-flight load so it cannot write to a page that is no longer shown. Nulling
        // the field also stops the finally block in ReloadAsync from re-enabling the refresh
        // button.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// The session and article id come from navigation. The snapshot and article are the last
    /// loaded result, and Render reads them.
    /// </summary>
    private AuthSession? _session;
    private long _articleId;
    private KnowledgeSnapshot? _snapshot;
    private KbArticle? _article;
    private CancellationTokenSource? _loadCancellation;

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Cancelling the previous source means a slower, older load stops at its token check
        // instead of overwriting a newer result.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            // The cached snapshot is used first. A full load runs only when the cache returns
            // null.
            _snapshot = await coordinator.CachedAsync(_session, token)
                ?? (await coordinator.LoadAsync(_session, token)).Snapshot;
            // The awaits can finish after a newer reload or a navigation away, so the stale result
            // is dropped here.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _article = _snapshot.Articles.FirstOrDefault(article => article.Id == _articleId);
            if (_article is null)
            {
                StateText.Text = "Статья не найдена.";
                return;
            }

            Render();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // The button stays disabled when the current source was cancelled or cleared by
            // navigation.
            if (_loadCancellation is { IsCancellationRequested: false })
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render()
    {
        if (_article is null || _session is null)
        {
            return;
        }

        // Both panels are cleared first, so repeated renders after a reload do not stack duplicate
        // cards and buttons.
        RowsPanel.Children.Clear();
        ToolsPanel.Children.Clear();
        TitleText.Text = _article.Title;
        // Progress must match both the article and the current user, because the snapshot can hold
        // rows for other users.
        var progress = _snapshot?.Progress.FirstOrDefault(item =>
            item.ArticleId == _article.Id && item.UserId == _session.UserId);
        StateText.Text = progress?.IsRead == true ? "Прочитано" : KbArticleTypes.Title(_article.Type);

        var content = new StackPanel { Spacing = 10 };
        if (!string.IsNullOrWhiteSpace(_article.Content))
        {
            content.Children.Add(new TextBlock
            {
                Text = _article.Content,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 16
            });
        }

        if (!string.IsNullOrWhiteSpace(_article.VideoUrl))
        {
            content.Children.Add(new TextBlock
            {
                Text = $"Видео: {_article.VideoUrl}",
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(_article.Phone))
        {
            content.Children.Add(new TextBlock { Text = $"Телефон: {_article.Phone}" });
        }

        RowsPanel.Children.Add(Card(content));

        // Once the article is read, the button becomes a disabled label, so progress cannot be
        // marked twice.
        var readButton = new Button
        {
            Content = progress?.IsRead == true ? "Прочитано" : "Отметить прочитанным",
            IsEnabled = progress?.IsRead != true
        };
        readButton.Click += ReadButton_Click;
        ToolsPanel.Children.Add(readButton);

        var questions = KnowledgeRules.QuestionsOf(_snapshot?.Questions ?? [], _article.Id);
        // The quiz button and score line appear only when the article has questions.
        if (questions.Count > 0)
        {
            var quizButton = new Button { Content = $"Тест ({questions.Count})" };
            quizButton.Click += QuizButton_Click;
            ToolsPanel.Children.Add(quizButton);
            // For example, a QuizScore of 55 with QuizPassed false shows "Тест не пройден: 55%
            // (нужно 70%)". The 70 shown is a fixed literal.
            if (progress?.QuizScore is { } score)
            {
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = progress.QuizPassed
                        ? $"Тест пройден: {score}%"
                        : $"Тест не пройден: {score}% (нужно {70}%)",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
                });
            }
        }
    }

    private async void ReadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _article is null)
        {
            return;
        }

        // On failure the page shows the returned error, or a fallback text when that is null. Only
        // a success triggers a reload, which refreshes progress and the button.
        var result = await Coordinator().MarkReadAsync(_session, _article.Id);
        StateText.Text = result.Success ? "Прочитано" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private void QuizButton_Click(object sender, RoutedEventArgs e)
    {
        if (_article is not null)
        {
            // Only the article id is passed on. The subscriber is responsible for opening the
            // quiz.
            QuizRequested?.Invoke(_article.Id);
        }
    }

    private static Border Card(StackPanel content)
    {
        // The border brush is read from the application resources, so the "BorderBrush" key must
        // exist there.
        return new Border
        {
            Child = content,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private static KnowledgeCoordinator Coordinator()
    {
        // Each call builds a fresh coordinator from the App instance. No coordinator is stored on
        // the page.
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator();
    }
}

/// <summary>
/// An immutable carrier passed as the navigation parameter. OnNavigatedTo copies both values into
/// the page's fields.
/// </summary>
public sealed class KbArticleParameter
{
    public KbArticleParameter(AuthSession session, long articleId)
    {
        Session = session;
        ArticleId = articleId;
    }

    public AuthSession Session { get; }

    public long ArticleId { get; }
}

/*
 * Runs a quiz for one knowledge-base article, one question at a time. Navigation supplies the
 * session and article id, and LoadAsync fetches the questions through the knowledge coordinator,
 * using the cached snapshot first. RenderQuestion rebuilds the card for the current index with an
 * input control chosen by question type. Each Next click turns that control's state into a
 * KbAnswer, scores it and advances; after the last question FinishAsync shows the percentage and
 * saves it. The index, correct count and current input controls are shared fields that
 * RenderQuestion resets and the click handlers read.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class KbQuizPage : Page
{
    private AuthSession? _session;
    private long _articleId;
    /// <summary>
    /// Stays empty until a load finds questions; RenderQuestion and NextButton_Click index into it
    /// with _index, and they run only after LoadAsync returned a non-empty list.
    /// </summary>
    private IReadOnlyList<KbQuizQuestion> _questions = [];
    private int _index;
    private int _correct;
    /// <summary>
    /// Only the control matching the shown question's type is set; the others are cleared, so
    /// Answer reads the right one.
    /// </summary>
    private TextBox? _typed;
    private ComboBox? _order;
    private readonly SolidColorBrush _failed = new(ColorHelper.FromArgb(255, 229, 57, 53));
    private readonly List<CheckBox> _choices = [];

    public KbQuizPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter of another type leaves the fields as they were; a null session then makes
        // LoadAsync stop with a message.
        if (e.Parameter is KbArticleParameter navigation)
        {
            _session = navigation.Session;
            _articleId = navigation.ArticleId;
        }
        RefreshButton.IsEnabled = false;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        StateText.Text = "Загрузка вопросов...";
        try
        {
            var coordinator = Coordinator();
            // A full load happens only when CachedAsync returns null.
            var snapshot = await coordinator.CachedAsync(_session) ??
                (await coordinator.LoadAsync(_session)).Snapshot!;
            // Falls back to a generic title when the article id is not in the snapshot.
            TitleText.Text = snapshot.Articles.FirstOrDefault(article => article.Id == _articleId)?.Title ?? "Тест";
            _questions = KnowledgeRules.QuestionsOf(snapshot.Questions, _articleId);
            if (_questions.Count == 0)
            {
                StateText.Text = "Вопросов нет.";
                return;
            }
            // Starts at whatever _index holds; only AgainButton_Click resets it.
            RenderQuestion();
        }
        catch (Exception error)
        {
            StateText.Text = "Не удалось загрузить тест.";
            UiDiagnostics.Write("KbQuizPage: " + error.Message);
        }
    }

    private void RenderQuestion()
    {
        // Clearing the panels and control fields first keeps the previous question's controls from
        // being read as this question's answer.
        RowsPanel.Children.Clear();
        ToolsPanel.Children.Clear();
        _choices.Clear();
        _typed = null;
        _order = null;
        var question = _questions[_index];
        // Example: _index 0 with 5 questions shows 1 of 5.
        StateText.Text = $"Вопрос {_index + 1} из {_questions.Count} · {KbQuestionTypes.Title(question.Type)}";
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = question.Question,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        switch (question.Type)
        {
            case "TEXT_INPUT":
                _typed = new TextBox { Header = "Ответ" };
                panel.Children.Add(_typed);
                break;
            case "ORDERING":
                _order = new ComboBox { Header = "Первым идёт", MinWidth = 260 };
                foreach (var option in question.Options)
                    _order.Items.Add(option);
                // Preselecting the first option means an untouched combo answers with the options
                // in their given order.
                _order.SelectedIndex = 0;
                panel.Children.Add(_order);
                break;
            // Any other type gets one checkbox per option, and the checked positions form the
            // answer.
            default:
                foreach (var option in question.Options)
                {
                    var box = new CheckBox { Content = option };
                    _choices.Add(box);
                    panel.Children.Add(box);
                }
                break;
        }
        RowsPanel.Children.Add(Card(panel));
        // With 3 questions, index 2 is the last one and gets the finish label instead of next.
        var button = new Button { Content = _index < _questions.Count - 1 ? "Далее" : "Завершить" };
        button.Click += NextButton_Click;
        ToolsPanel.Children.Add(button);
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        var question = _questions[_index];
        // Scoring comes before the index moves, because Answer reads the controls of the question
        // still on screen.
        if (KnowledgeRules.IsCorrect(question, Answer(question)))
            _correct++;
        if (_index < _questions.Count - 1)
        {
            _index++;
            RenderQuestion();
            return;
        }
        await FinishAsync();
    }

    private KbAnswer Answer(KbQuizQuestion question) => question.Type switch
    {
        "TEXT_INPUT" => KbAnswer.Typed(_typed?.Text),
        "ORDERING" => KbAnswer.Ordered(Ordered(question)),
        _ => KbAnswer.Multi(_choices.Select((box, index) => (box, index))
            .Where(pair => pair.box.IsChecked == true)
            .Select(pair => pair.index)),
    };

    /// <summary>
    /// Moves the selected option to the front and keeps the rest in their original order: options
    /// A, B, C with B selected give B, A, C. With no string selected, the original list is
    /// returned.
    /// </summary>
    private IReadOnlyList<string> Ordered(KbQuizQuestion question)
    {
        if (_order?.SelectedItem is not string first)
            return question.Options;
        var ordered = new List<string> { first };
        ordered.AddRange(question.Options.Where(option => option != first));
        return ordered;
    }

    private async Task FinishAsync()
    {
        if (_session is null)
            return;
        // The percentage and the pass decision come from KnowledgeRules, and the text colour
        // follows the pass result.
        var score = KnowledgeRules.Score(_correct, _questions.Count);
        var passed = KnowledgeRules.IsPassed(score);
        RowsPanel.Children.Clear();
        ToolsPanel.Children.Clear();
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{score}%",
            FontSize = 34,
            FontWeight = FontWeights.SemiBold,
            Foreground = passed ? Brush("PrimaryBrush") : _failed,
        });
        panel.Children.Add(new TextBlock { Text = $"Правильных: {_correct} из {_questions.Count}" });
        panel.Children.Add(new TextBlock
        {
            Text = passed ? "Тест пройден" : $"Тест не пройден: нужно {70}%",
            FontSize = 17,
        });
        // The result card and retry button appear before the save call, so the outcome is visible
        // while saving runs; StateText then shows success or the error message.
        RowsPanel.Children.Add(Card(panel));
        var button = new Button { Content = "Пройти заново" };
        button.Click += AgainButton_Click;
        ToolsPanel.Children.Add(button);
        var saved = await Coordinator().SaveQuizResultAsync(_session, _articleId, score);
        StateText.Text = saved.Success ? "Результат сохранён" : saved.ErrorMessage ?? "Результат не сохранён";
    }

    private void AgainButton_Click(object sender, RoutedEventArgs e)
    {
        // Resetting both counters lets the same loaded questions be answered again without a
        // reload.
        _index = 0;
        _correct = 0;
        RenderQuestion();
    }

    private static Microsoft.UI.Xaml.Controls.Border Card(StackPanel content) => new()
    {
        Child = content,
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        Background = new SolidColorBrush(Colors.White),
        BorderBrush = Brush("BorderBrush"),
        BorderThickness = new Thickness(1),
    };

    private void RefreshButton_Click(object sender, RoutedEventArgs e) { }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each call asks the App for a new coordinator; the page keeps none.
    /// </summary>
    private static KnowledgeCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator();
#pragma warning disable CS8603 // Ресурсы приложения без null.
    /// <summary>
    /// Casts the app resource directly, so a resource of another type under this key makes the cast
    /// throw.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
#pragma warning restore CS8603
}

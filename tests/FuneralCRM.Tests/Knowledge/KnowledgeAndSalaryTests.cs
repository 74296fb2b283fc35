/*
 * Integration tests that run the knowledge-base and salary coordinators against the fake Firestore
 * server from FirebaseFixture, with JSON stores in the fixture's folder holding the offline
 * copies. Each test registers canned GET responses and loads through a coordinator. It then checks
 * the results with the static rule classes, performs writes, and inspects the recorded PATCH
 * requests or the outbox. Finally it switches the server offline to exercise the cached path. The
 * knowledge helper builds a new coordinator on every call, so state carries between steps only
 * through what the stores wrote to disk.
 */
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Knowledge;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Knowledge;
using FuneralCRM.Infrastructure.Salary;
using FuneralCRM.Infrastructure.Security;
using FuneralCRM.Persistence.Knowledge;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Salary;
using FuneralCRM.Persistence.Staff;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Knowledge;

public class KnowledgeAndSalaryTests
{
    /// <summary>
    /// Document path prefix for the fixture's tenant; collection names are appended to it.
    /// </summary>
    private const string Tenant = FirebaseFixture.TenantDocuments;

    /// <summary>
    /// Builds a field map from key and value pairs, for use with FirebaseFixture.Doc.
    /// </summary>
    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    private static void KnowledgeServer(FirebaseFixture f)
    {
        // Each collection the knowledge source reads first gets an empty answer. The later
        // registrations for the same paths supply the content, so kb_progress and kb_places stay
        // empty.
        foreach (var collection in new[] { "kb_categories", "kb_folders", "kb_articles", "kb_quiz_questions", "kb_progress", "kb_contacts", "kb_places" })
            f.Server.On("GET", Tenant + "/" + collection, new { });
        // The second category targets ADMIN, so an employee must not see it.
        f.Server.On("GET", Tenant + "/kb_categories", new { documents = new[] { FirebaseFixture.Doc("kb_categories/1", F(("id", 1L), ("name", "Оформление"))), FirebaseFixture.Doc("kb_categories/2", F(("id", 2L), ("name", "Руководству"), ("targetRole", "ADMIN"))) } });
        f.Server.On("GET", Tenant + "/kb_folders", new { documents = new[] { FirebaseFixture.Doc("kb_folders/5", F(("id", 5L), ("categoryId", 1L), ("name", "Документы"))) } });
        f.Server.On("GET", Tenant + "/kb_articles", new { documents = new[] { FirebaseFixture.Doc("kb_articles/10", F(("id", 10L), ("categoryId", 1L), ("folderId", 5L), ("title", "Справка о смерти"), ("content", "Текст"))) } });
        // A single-choice question whose correct index, 0, is the first option.
        f.Server.On("GET", Tenant + "/kb_quiz_questions", new { documents = new[] { FirebaseFixture.Doc("kb_quiz_questions/20", F(("id", 20L), ("articleId", 10L), ("question", "Где?"), ("type", "SINGLE_CHOICE"), ("options", new[] { "ЗАГС", "Банк" }), ("correctIndex", 0L))) } });
        f.Server.On("GET", Tenant + "/kb_contacts", new { documents = new[] { FirebaseFixture.Doc("kb_contacts/30", F(("id", 30L), ("name", "ЗАГС"), ("phone", "+375171112233"))) } });
        // Any write under the tenant succeeds with an empty body.
        f.Server.On("PATCH", Tenant + "/*", new { });
    }

    private static KnowledgeCoordinator Knowledge(FirebaseFixture f) =>
        new(new FirestoreKnowledgeSource(f.Http, f.Options), new JsonKnowledgeStore(f.Folder["knowledge"]));

    [Fact]
    public async Task The_knowledge_base_is_browsed_read_and_quizzed_and_kept_offline()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Employee);
        KnowledgeServer(f);

        // An online load. The snapshot kept here is what the offline load below reads back.
        var snapshot = (await Knowledge(f).LoadAsync(session)).Snapshot;
        Assert.Equal(["Оформление"], KnowledgeRules.Visible(snapshot.Categories, session.Role).Select(category => category.Name));
        // Category 1 with null as the last argument gives its one folder.
        Assert.Equal("Документы", Assert.Single(KnowledgeRules.FoldersOf(snapshot.Folders, 1, null)).Name);
        var article = Assert.Single(KnowledgeRules.ArticlesOf(snapshot.Articles, 1, 5));
        var question = Assert.Single(KnowledgeRules.QuestionsOf(snapshot.Questions, article.Id));
        Assert.True(KnowledgeRules.IsCorrect(question, KbAnswer.Single(0)));
        Assert.Equal("ЗАГС", Assert.Single(snapshot.Contacts).Name);

        // Score(1, 1) means one right answer out of one, and the written progress records the quiz
        // as passed.
        Assert.True((await Knowledge(f).SaveQuizResultAsync(session, article.Id, KnowledgeRules.Score(1, 1))).Success);
        var progress = Assert.Single(f.Server.To("PATCH", "/kb_progress/"));
        // The progress document id joins the article id and the user id, so each user has one
        // progress entry per article.
        Assert.EndsWith("/kb_progress/10_uid-1", progress.Path);
        Assert.True(progress.Json.GetProperty("fields").GetProperty("quizPassed").GetProperty("booleanValue").GetBoolean());

        // From here on every request fails, so loads must come from the JSON store.
        f.Server.Offline = true;
        var offline = await Knowledge(f).LoadAsync(session);
        Assert.True(offline.FromCache);
        // The kept progress already includes the quiz result saved before going offline, which is
        // why category 1 reports 1, 1, 1.
        Assert.Equal(new KbCategoryProgress(1, 1, 1), KnowledgeRules.ProgressOf(1, offline.Snapshot.Articles, offline.Snapshot.Progress, session.UserId));
        // Marking an article as read fails while offline.
        Assert.False((await Knowledge(f).MarkReadAsync(session, article.Id)).Success);
    }

    [Fact]
    public async Task Only_an_admin_edits_the_base_and_a_new_entry_gets_an_id()
    {
        using var f = new FirebaseFixture();
        KnowledgeServer(f);

        // A manager may not save articles.
        Assert.False((await Knowledge(f).SaveArticleAsync(f.SignedIn(UserRole.Manager), new KbArticle(0, 1, null, "Новая", "Текст"))).Success);
        // SignedIn with no role can edit here, so a blank category name reaches validation and
        // gets its message.
        Assert.Equal("Заполните название.", (await Knowledge(f).SaveCategoryAsync(f.SignedIn(), new KbCategory(0, " "))).ErrorMessage);
        // Id 0 marks a new article, and the title is padded to check that it is trimmed.
        Assert.True((await Knowledge(f).SaveArticleAsync(f.SignedIn(), new KbArticle(0, 1, null, " Новая ", "Текст"))).Success);

        var write = Assert.Single(f.Server.To("PATCH", "/kb_articles/"));
        // The written document is named by a newly assigned id, not by 0.
        Assert.NotEqual("0", write.Path.Split('/').Last());
        Assert.Equal("Новая", write.Json.GetProperty("fields").GetProperty("title").GetProperty("stringValue").GetString());
    }

    /// <summary>
    /// Wiring: a Firestore source and a JSON store for salary data, the fixture's outbox for queued
    /// writes, a monotonic id factory whose watermark is kept in a file, and the staff directory
    /// with its own store.
    /// </summary>
    private static SalaryCoordinator Salary(FirebaseFixture f) => new(
        new FirestoreSalarySource(f.Http, f.Options), new JsonSalaryStore(f.Folder["salary"]), f.Outbox,
        new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])),
        new FirestoreStaffDirectorySource(f.Http, f.Options), new JsonStaffStore(f.Folder["staff"]));

    [Fact]
    public async Task Salary_accruals_rates_schemes_and_penalties_are_queued_and_shown_pending()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // One record falls in May and one a month later, so the period filter has something to
        // exclude.
        var may = new DateTimeOffset(2026, 5, 10, 9, 0, 0, TimeSpan.Zero);
        f.Server.On("GET", Tenant + "/salary_records", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("salary_records/1", F(("id", 1L), ("staffId", "u-work"), ("staffName", "Вера"), ("type", "WORK"), ("amount", 5_000L), ("date", may.ToUnixTimeMilliseconds()))),
                FirebaseFixture.Doc("salary_records/2", F(("id", 2L), ("staffId", "u-work"), ("staffName", "Вера"), ("type", "WORK"), ("amount", 7_000L), ("date", may.AddMonths(1).ToUnixTimeMilliseconds()))),
            },
        });
        // Empty answers for the collections that this test fills only through queued writes.
        foreach (var collection in new[] { "salary_config", "staff_salary_settings", "penalty_reasons" })
            f.Server.On("GET", Tenant + "/" + collection, new { });
        f.Server.On("GET", Tenant + "/members", new { documents = new[] { FirebaseFixture.Doc("members/u-work", F(("name", "Вера"), ("role", "worker"))) } });
        var salary = Salary(f);

        var view = await salary.LoadAsync(session);
        // The window runs from 1 May 09:00 to 30 May 09:00, so the June record falls outside.
        var inMay = SalaryRules.InPeriod(view.Snapshot.Records, may.AddDays(-9), may.AddDays(20));
        Assert.Equal([1L], inMay.Select(record => record.Id));
        Assert.Equal("Вера", Assert.Single(await salary.StaffAsync(session)).DisplayName);

        // Each of the five changes below is queued in the outbox and shown in the kept copy as
        // pending.
        Assert.True((await salary.MarkPaidAsync(session, inMay)).Success);
        // The penalty is given as 1000 and is stored further down as -1000.
        Assert.True((await salary.AddPenaltyAsync(session, "u-work", "Вера", 1_000, "Опоздание")).Success);
        Assert.True((await salary.SaveConfigAsync(session, new SalaryConfig(0, "DRIVER", "Водитель", 3_000, 0, 0, true, may))).Success);
        Assert.True((await salary.SaveStaffSettingsAsync(session, new StaffSalarySettings("u-work", "Вера", SalaryTypes.Default, FixedAmount: 100))).Success);
        Assert.True((await salary.SavePenaltyReasonAsync(session, new PenaltyReason(0, "Опоздание", 1_000))).Success);

        // CachedAsync reads the local copy, which already reflects the queued changes.
        var pending = (await salary.CachedAsync(session))!;
        Assert.True(pending.Records.Single(record => record.Id == 1).IsPaid);
        var penalty = pending.Records.Single(record => record.Type == SalaryRecordTypes.Penalty);
        Assert.Equal((-1_000L, true), (penalty.Amount, penalty.PendingUpload));
        Assert.True(Assert.Single(pending.Configs).PendingUpload);
        Assert.Equal(100, Assert.Single(pending.StaffSettings).FixedAmount);
        Assert.Equal("Опоздание", Assert.Single(pending.PenaltyReasons).Name);
        // One outbox operation per change: mark paid, penalty, config, staff settings and penalty
        // reason.
        Assert.Equal(5, (await f.Outbox.LoadAsync(session)).Operations.Count);
    }

    [Fact]
    public async Task Salary_changes_need_an_admin_and_valid_input_and_offline_shows_the_kept_copy()
    {
        using var f = new FirebaseFixture();
        var salary = Salary(f);
        // The server is offline from the start, so nothing has been kept yet.
        f.Server.Offline = true;

        // A manager cannot add penalties.
        Assert.False((await salary.AddPenaltyAsync(f.SignedIn(UserRole.Manager), "u-work", "Вера", 1_000, "x")).Success);
        // An amount of zero is rejected with a validation message.
        Assert.Equal("Укажите сумму штрафа.", (await salary.AddPenaltyAsync(f.SignedIn(), "u-work", "Вера", 0, "x")).ErrorMessage);
        Assert.Null(await salary.CachedAsync(f.SignedIn()));
        var offline = await salary.LoadAsync(f.SignedIn());
        // An offline load with nothing kept still reports FromCache together with the standard
        // cached message.
        Assert.Equal((true, SalaryCoordinator.CachedMessage), (offline.FromCache, offline.ErrorMessage));
        // The staff list is empty when neither the server nor the store has members.
        Assert.Empty(await salary.StaffAsync(f.SignedIn()));
    }
}

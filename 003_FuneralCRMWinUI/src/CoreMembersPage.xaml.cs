/*
 * Lists an organization's members with per-member permission tables, and lets a user with write
 * access invite members, change a member's role and rights, or enable and disable members,
 * building all of the UI in code inside one body panel. Navigating in with a PresentationContext
 * starts Load, which takes a session snapshot, validates it, fetches the list and renders it. An
 * epoch counter, together with the snapshot's Lifetime token, makes continuations and clicks from
 * a superseded load or expired session do nothing. Mutations go through Run, which uses the busy
 * flag to allow one action at a time and maps failures to a reload, a kept form or a cleared page.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;
public sealed partial class CoreMembersPage : Page {
  /// <summary>
  /// Client wraps App.CoreClient in a new CoreMembersClient on every access.
  /// </summary>
  App App => (App)Microsoft.UI.Xaml.Application.Current; CoreMembersClient Client => new(App.CoreClient);
  readonly StackPanel root, body; readonly TextBlock status; CoreSnapshot? snapshot; PresentationContext? context;
  System.Threading.CancellationTokenRegistration sessionInvalidation;
  /// <summary>
  /// epoch is bumped by Clear and Load; handlers capture it when created and compare it later, so
  /// anything captured before a reload or clear becomes inert. stop owns the token for the latest
  /// load and the mutations started from its UI.
  /// </summary>
  System.Threading.CancellationTokenSource? stop; bool active, busy; long epoch;
  public CoreMembersPage(){ root=new StackPanel{Spacing=12,Padding=new Thickness(24)}; body=new StackPanel{Spacing=10}; status=new TextBlock{TextWrapping=TextWrapping.Wrap}; root.Children.Add(new TextBlock{Text="Настройки · Сотрудники и приглашения",FontSize=24}); root.Children.Add(status); root.Children.Add(body); Content=new ScrollViewer{Content=root}; Unloaded += (_,_) => Clear(); }
  /// <summary>
  /// Bumping epoch invalidates pending continuations and existing buttons, and hit-testing is
  /// restored because Run may have turned it off.
  /// </summary>
  void Clear(){ active=false; epoch++; sessionInvalidation.Dispose(); sessionInvalidation=default; body.IsHitTestVisible=true; stop?.Cancel(); stop?.Dispose(); stop=null; snapshot=null; context=null; body.Children.Clear(); status.Text=""; busy=false; }
  /// <summary>
  /// State from an earlier visit is cleared before the parameter is read; any parameter other than
  /// a PresentationContext leaves the page blank and inactive.
  /// </summary>
  protected override void OnNavigatedTo(NavigationEventArgs e){ base.OnNavigatedTo(e); Clear(); context=e.Parameter as PresentationContext; active=context is not null; if(active) _=Load(); }
  protected override void OnNavigatedFrom(NavigationEventArgs e){ Clear(); base.OnNavigatedFrom(e); }
  /// <summary>
  /// Example: a button made at epoch 3 does nothing once Load has moved epoch to 4, or once the
  /// snapshot's lifetime is cancelled.
  /// </summary>
  bool Current(long id)=>active&&epoch==id&&snapshot is not null&&!snapshot.Lifetime.IsCancellationRequested;
  void Text(string value) => body.Children.Add(new TextBlock{Text=value, TextWrapping=TextWrapping.Wrap});
  /// <summary>
  /// The click is dropped while busy; the busy flag itself is set by Load or Run, not here.
  /// </summary>
  void Button(string title, Func<Task> action, bool enabled=true){ long id=epoch; var b=new Button{Content=title,IsEnabled=enabled}; b.Click+=async(_,_)=>{ if(Current(id)&&!busy) await action(); }; body.Children.Add(b); }
  /// <summary>
  /// The previous load's token is cancelled and its session registration dropped before the new
  /// epoch is taken.
  /// </summary>
  async Task Load(){ sessionInvalidation.Dispose(); sessionInvalidation=default; stop?.Cancel(); stop?.Dispose(); stop=new(); var ct=stop.Token; long id=++epoch; busy=true; snapshot=null; body.Children.Clear(); status.Text="Загрузка сотрудников…";
    // After the awaits, active and epoch are checked again because navigation or another Load may
    // have happened meanwhile. The lifetime callback marshals onto the UI thread and clears only
    // if this load and this snapshot are still current; the explicit check afterwards clears at
    // once if the session already ended.
    try { var current=await App.CoreClient.Session.SnapshotAsync(ct); context!.Validate(current); var list=await Client.List(current,ct); ct.ThrowIfCancellationRequested(); if(!active||epoch!=id)return; snapshot=current; sessionInvalidation=current.Lifetime.Register(()=>DispatcherQueue.TryEnqueue(()=>{ if(active&&epoch==id&&ReferenceEquals(snapshot,current)) Clear(); })); if(current.Lifetime.IsCancellationRequested){Clear();return;}
      // busy is released before the buttons are built so they respond.
      status.Text=current.Context.Organization.TenantName; busy=false;
      // The invite button is disabled when the service is read-only.
      Button("Обновить",Load); Button("Пригласить сотрудника",()=>{Form(null);return Task.CompletedTask;},current.Context.Organization.Service.CanWrite);
      if(!current.Context.Organization.Service.CanWrite)Text("Подписка доступна только для чтения.");
      foreach(var member in list){ Text($"{member.DisplayName} · {member.Email}\n{CoreMemberPolicy.Title(member.Role)}{(member.IsActive?"":" · Отключён")}");
        var table=new Grid{ColumnSpacing=12}; table.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); table.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var rows=CoreMemberPolicy.PermissionRows(member);
        for(int r=0;r<rows.Length;r++){ table.RowDefinitions.Add(new(){Height=GridLength.Auto});
          // A value of "Да" is shown in green and any other value in gray.
          var label=new TextBlock{Text=rows[r].Label,TextWrapping=TextWrapping.Wrap}; var value=new TextBlock{Text=rows[r].Value,Foreground=new SolidColorBrush(rows[r].Value=="Да"?Windows.UI.Color.FromArgb(255,30,123,44):Microsoft.UI.Colors.Gray)};
          Grid.SetRow(label,r); Grid.SetRow(value,r); Grid.SetColumn(value,1); table.Children.Add(label); table.Children.Add(value); }
        body.Children.Add(table);
        // No edit or toggle buttons appear on the signed-in user's own row, or where CanEdit
        // refuses.
        if(member.Uid!=current.Credentials.User.Id&&CoreMemberPolicy.CanEdit(current.Context.Organization,member)){Button("Роль и права",()=>{Form(member); return Task.CompletedTask;});Button(CoreMemberPolicy.ToggleActiveAction(member),()=>ToggleActive(current,member,id,ct));}
      } } catch(OperationCanceledException){} catch {
        // Clear an access-scoped page on failed refresh so stale user data never remains visible under a changed membership/session policy.
        if(active&&epoch==id){snapshot=null;body.Children.Clear();status.Text="Не удалось загрузить сотрудников. Проверьте подключение и права, затем откройте раздел снова.";}
      } finally { if(epoch==id) busy=false; }
  }
  /// <summary>
  /// The dialog defaults to Cancel; a destructive toggle gets firebrick button text.
  /// </summary>
  async Task ToggleActive(CoreSnapshot current,CoreMember member,long id,System.Threading.CancellationToken ct){ var dialog=new ContentDialog{XamlRoot=XamlRoot,Title=CoreMemberPolicy.ToggleActiveTitle(member),Content=CoreMemberPolicy.ToggleActiveMessage(member),PrimaryButtonText=CoreMemberPolicy.ToggleActiveAction(member),CloseButtonText="Отмена",DefaultButton=ContentDialogButton.Close}; if(CoreMemberPolicy.ToggleActiveIsDestructive(member))dialog.PrimaryButtonStyle=new Style(typeof(Button)){Setters={new Setter(Control.ForegroundProperty,new SolidColorBrush(Microsoft.UI.Colors.Firebrick))}};
    // Current is rechecked because the page may have reloaded or the session may have ended while
    // the dialog was open.
    if(await dialog.ShowAsync()!=ContentDialogResult.Primary||!Current(id))return; await Run(async()=>{await Client.SetActive(current,member,!member.IsActive,ct);await Load();});
  }
  /// <summary>
  /// snapshot is non-null here because Form is only reached through buttons that require Current.
  /// </summary>
  void Form(CoreMember? member){ var current=snapshot!; long id=epoch; var org=current.Context.Organization; body.Children.Clear(); Text(member is null?"Пригласить сотрудника":member.DisplayName);
    var email=new TextBox{Header="Email сотрудника",Text=member?.Email??"",IsReadOnly=member is not null}; body.Children.Add(email);
    // If the member's role (or WORKER for an invite) is not among the picker roles, IndexOf gives
    // -1 and nothing is selected; saving is then ignored until a role is picked.
    var roles=CoreMemberPolicy.PickerRoles(org.Role,member?.Role); var role=new ComboBox{Header="Роль",ItemsSource=roles.Select(CoreMemberPolicy.Title).ToArray(),SelectedIndex=Array.IndexOf(roles,member?.Role??"WORKER")}; body.Children.Add(role);
    body.Children.Add(new TextBlock{Text="Права",Margin=new Thickness(0,8,0,0)});
    // Keys and Labels are parallel arrays. A box starts checked only if the key is in the member's
    // perms (or the WORKER defaults) and the organization grants it; keys the organization lacks
    // are disabled.
    var toggles=new System.Collections.Generic.List<CheckBox>(); for(int i=0;i<CoreMemberPolicy.Keys.Length;i++){string key=CoreMemberPolicy.Keys[i]; var c=new CheckBox{Content=CoreMemberPolicy.Labels[i],IsChecked=(member?.Perms??CoreMemberPolicy.Defaults("WORKER")).Contains(key)&&org.Perms.Contains(key),IsEnabled=org.Perms.Contains(key)}; toggles.Add(c);body.Children.Add(c);}
    // Picking a role overwrites every box with that role's defaults, limited by organization
    // perms, discarding manual edits.
    role.SelectionChanged+=(_,_)=>{ if(role.SelectedIndex<0)return; var defaults=CoreMemberPolicy.Defaults(roles[role.SelectedIndex]); for(int i=0;i<toggles.Count;i++)toggles[i].IsChecked=org.Perms.Contains(CoreMemberPolicy.Keys[i])&&defaults.Contains(CoreMemberPolicy.Keys[i]); };
    Text("Пароль сотрудник задаёт сам после получения приглашения."); var formError=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Microsoft.UI.Colors.Firebrick)}; body.Children.Add(formError);
    // Checked boxes map back to keys by index.
    Button(member is null?"Получить код":"Сохранить",async()=>{ if(!Current(id)||role.SelectedIndex<0)return; var selected=toggles.Select((t,i)=>new{t,i}).Where(x=>x.t.IsChecked==true).Select(x=>CoreMemberPolicy.Keys[x.i]).ToArray(); string chosenRole=roles[role.SelectedIndex];
      if(member is null && !CoreMemberPolicy.IsValidEmail(email.Text)){formError.Text="Введите корректный email сотрудника.";return;}
      // Edits need confirmation, and Current is rechecked after the dialog.
      if(member is not null){var dialog=new ContentDialog{XamlRoot=XamlRoot,Title="Изменить права?",Content=CoreMemberPolicy.ChangeRightsMessage(member,chosenRole,selected.Length),PrimaryButtonText="Изменить",CloseButtonText="Отмена",DefaultButton=ContentDialogButton.Close}; if(await dialog.ShowAsync()!=ContentDialogResult.Primary||!Current(id))return;}
      // stop is the load's source that rendered the list; a successful invite replaces the form
      // with the result only if the page is still current.
      await Run(async()=>{ if(member is null){var invite=await Client.Invite(current,email.Text,chosenRole,selected,stop!.Token);if(!Current(id))return;body.Children.Clear();
          Text($"Приглашение для {email.Text}\nОрганизация: {org.TenantName}\nРоль: {CoreMemberPolicy.Title(invite.Role)}\nДействует до {invite.ExpiresAt.LocalDateTime:g}");
          // Keys without a label are shown as raw keys.
          Text("Права: "+string.Join(", ",invite.Perms.Select(key=>{int idx=Array.IndexOf(CoreMemberPolicy.Keys,key);return idx<0?key:CoreMemberPolicy.Labels[idx];})));
          Text("Код: "+invite.Code); Text("Передайте код сотруднику. На экране входа он выбирает «У меня есть приглашение». Код чувствителен к регистру.");
          Button("Скопировать код",()=>{var package=new Windows.ApplicationModel.DataTransfer.DataPackage();package.SetText(invite.Code);Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);return Task.CompletedTask;},true);
          Button("К сотрудникам",Load,true);
        } else { await Client.Update(current,member,chosenRole,selected,stop!.Token); await Load(); }
      });
    },true);
    // Cancel discards the form by reloading the list.
    Button("Отмена",Load);
  }
  async Task Run(Func<Task> action) {
    // Run does nothing if busy; hit-testing on body is turned off so no control can be used
    // mid-action.
    if(busy)return;long id=epoch;busy=true;body.IsHitTestVisible=false;status.Text="Проверка доступа…";
    // On failure, Rejected keeps the form usable. Conflict reloads, then restores the message that
    // Load overwrote. Any other outcome clears the page. In the finally block, busy is reset only
    // if no Load inside the action changed the epoch, because that Load resets it itself.
    try { await action(); }
    catch(OperationCanceledException){}
    catch(Exception error){ if(active&&epoch==id){var outcome=CoreMemberPolicy.MutationFailure(error);status.Text=outcome.Text;if(outcome.Outcome==CoreMemberMutationOutcome.Rejected){busy=false;body.IsHitTestVisible=true;return;}if(outcome.Outcome==CoreMemberMutationOutcome.Conflict){busy=false;body.IsHitTestVisible=true;await Load();if(!active)return;status.Text=outcome.Text;return;}body.Children.Clear();snapshot=null;} }
    finally { if(active){body.IsHitTestVisible=true;if(epoch==id)busy=false;} }
  }
}

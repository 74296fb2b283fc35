/*
 * Renders a page for order amendments with three routes: a list of pending amendment drafts and
 * saved copies, a read-only view of one saved copy, and an editor for one amendment. Every view
 * appends controls to the single `rows` panel. `Clear` resets all state and increments
 * `generation`. Button handlers and edit-buffer callbacks compare the generation they captured
 * with the current one, so work started under an earlier navigation never writes to the page after
 * it is cleared or reloaded. Edits flow through the buffer held in `checkoutBuffer`. Leaving with
 * unsaved edits is cancelled until that buffer is flushed, and then the navigation is replayed.
 */
namespace FuneralCRM.WinUI;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain; using FuneralCRM.Domain.Time;
using System.Collections.Immutable;
using System.Security.Cryptography; using System.Text; using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Navigation; using Windows.ApplicationModel.DataTransfer; using Windows.Storage; using WinRT.Interop;
public sealed partial class CoreOrderPage:Page{
/// <summary>
/// Amendment state filled by `Amendment` or `AmendmentCopies` and reset to null by `Clear`.
/// </summary>
CoreAmendmentView? amendmentView;
CoreCheckoutRawForm? amendmentOriginalForm;
CoreCatalogDetailsSnapshot? amendmentCatalog;
/// <summary>
/// Revision of the amendment view as last opened in `Amendment`.
/// </summary>
long amendmentRevision;
ICoreEditBuffer? checkoutBuffer;
/// <summary>
/// Forwards a raw form to the current edit buffer. It is null whenever the page is read-only.
/// </summary>
Action<CoreCheckoutRawForm>? checkoutCapture;
CoreCheckoutRawForm? checkoutForm;
/// <summary>
/// Last known server revision of the checkout draft. The save delegate reads and replaces it with
/// `Interlocked` and compares it against the stored draft to detect conflicts.
/// </summary>
long checkoutRevision;
/// <summary>
/// Set just before the paused navigation is replayed, so the replayed call passes through
/// `OnNavigatingFrom` without flushing again.
/// </summary>
bool leavingAfterSave;
readonly StackPanel rows;
readonly TextBlock status;
CoreOrderNavigation? route;
CancellationTokenSource? stop;
/// <summary>
/// Incremented by every `Clear`. Handlers capture it and act only while it is unchanged.
/// </summary>
long generation;
/// <summary>
/// True only from a supported `OnNavigatedTo` until the next `Clear`.
/// </summary>
bool active;
/// <summary>
/// Lists pending drafts and saved copies. In "amendment-copy" mode it also shows the selected copy
/// read-only with a button that restores it into a live draft.
/// </summary>
async Task AmendmentCopies(long version,CancellationToken ct){
Text("Сохранённые изменения заказов",26);
var pending=await Services.Amendments.DiscoverAsync(Context,ct);
var copies=await Services.Amendments.CopiesAsync(Context,ct);
await Guard(version,ct);
// A draft without a frozen command is still being edited. One with a frozen command has been sent
// and is awaiting a result.
foreach(var draft in pending)Button((draft.FrozenCommandId==null?"Черновик: ":"Ожидает результата: ")+AmendmentNumber(draft.View),()=>{
Open("amendment",draft.View.Original.OrderId);return Task.CompletedTask;},true);
// Copies are shown newest first, with the creation time converted to business time.
foreach(var copy in copies.OrderByDescending(c=>c.CreatedAt))
Button(CoreAmendmentUiProjection.CopyLabel(copy.Reason)+" · "+BusinessTime.ToBusiness(copy.CreatedAt).ToString("dd.MM.yyyy HH:mm")+" · "+AmendmentNumber(copy.View),()=>{
Open("amendment-copy",copy.Id);return Task.CompletedTask;},true);
// In "amendments" mode only the list above is rendered.
if(route!.Mode!="amendment-copy")return;
// No matching copy raises "draft_missing". `SingleOrDefault` throws if several copies share the
// id.
var selected=copies.SingleOrDefault(c=>c.Id==route.ServerId)??throw new CoreApiException("draft_missing");
Text(CoreAmendmentUiProjection.CopyLabel(selected.Reason),22);
amendmentView=selected.View;amendmentOriginalForm=selected.View.Original.Form(Context.Country.Timezone);
// The copy's fields are drawn through the amendment layout with editing off.
checkoutForm=selected.View.Form;RenderCheckoutFields(false,version,ct,true);
foreach(var edit in selected.View.Lines){
var line=CoreAmendmentUiProjection.Line(selected.View,edit);
Text(line.Name+" · "+edit.Quantity,20);if(line.HistoricalPriceCents is{} p)Text("В заказе: "+Money.Format(p)+" · "+(line.HistoricalSize??"Без размера"),16);
Text(line.Selection+(line.Reprice?" · Запрошена актуальная цена":" · Сохранить прежнюю цену"),16);
if(line.Note is{} n)Text("Примечание: "+n,16);
}
Text("Копия не меняет заказ. Продолжить её можно только если исходная версия заказа всё ещё актуальна.",16);
Button("Продолжить эту копию",async()=>{
await Services.Amendments.RestoreCopyAsync(Context,selected.View.Original.OrderId,selected.Id,ct);await Guard(version,ct);
// Restoring stays disabled while any pending draft exists for the same original order.
Open("amendment",selected.View.Original.OrderId);},CanWrite&&pending.All(p=>p.View.Original.OrderId!=selected.View.Original.OrderId));
}
/// <summary>
/// Opens one amendment for editing. It wires an amendment edit buffer into `checkoutBuffer` and
/// `checkoutCapture`, then renders the original data, the editable fields, the lines and the
/// actions.
/// </summary>
async Task Amendment(long version,CancellationToken ct){
string orderId=route!.ServerId??throw new CoreApiException("draft_missing");
Button("Все сохранённые изменения",()=>{Open("amendments");return Task.CompletedTask;},true);
var entry=await Services.Amendments.OpenAsync(Context,orderId,ct);
await Guard(version,ct);
amendmentView=entry.View;amendmentRevision=entry.View.Revision;amendmentOriginalForm=entry.View.Original.Form(Context.Country.Timezone);
checkoutForm=entry.View.Form;amendmentCatalog=null;
Text("Изменение заказа "+CoreOrderNumber.Human(entry.View.Original.OriginalCreatedAt,entry.View.Original.Fields.GetValueOrDefault(CoreCheckoutKey.DeceasedName)?.Text),26);
Text("Исходная версия: "+entry.View.Original.Version+". Изменения попадут в заказ только после отправки.",16);
// A frozen command means the amendment was already submitted, so editing is off even for writers.
bool editable=CanWrite&&entry.FrozenCommandId==null;
var context=Context;
CoreAmendmentEditBuffer? amendmentBuffer=null;
var linesPanel=new StackPanel{Spacing=10};
var lines=new AmendmentLines{page=this,panel=linesPanel,editable=editable,version=version,ct=ct,context=context,orderId=orderId};
// A buffer is created only when editing is allowed. Its save scope starts from the revision just
// opened.
if(editable){var savedRevision=entry.View.Revision;
amendmentBuffer=new CoreAmendmentEditBuffer(new SaveScope{savedRevision=savedRevision,scope=lines}.SaveCapture,lines.IsCurrent);
lines.buffer=amendmentBuffer;
// Every capture pairs the edited form with the current lines of `amendmentView`, so field and line
// edits are saved together.
checkoutBuffer=amendmentBuffer;checkoutCapture=form=>amendmentBuffer.Capture(new CoreAmendmentEditCapture(form,amendmentView!.Lines));
// Both handlers are queued on the UI dispatcher. They change the status only if the page,
// generation and buffer are still the ones that created them.
amendmentBuffer.Failed+=error=>DispatcherQueue.TryEnqueue(()=>{if(active&&version==generation&&ReferenceEquals(checkoutBuffer,amendmentBuffer))status.Text="Черновик не сохранён. "+Message(error);});
amendmentBuffer.Saved+=()=>DispatcherQueue.TryEnqueue(()=>{if(active&&version==generation&&ReferenceEquals(checkoutBuffer,amendmentBuffer)&&!amendmentBuffer.IsDirty)status.Text="Черновик сохранён.";});
}
var original=new StackPanel{Spacing=5};
foreach(var field in entry.View.Original.Fields)original.Children.Add(new TextBlock{Text=CoreCheckoutPresentation.Label(field.Key)+": "+CoreCheckoutPresentation.Display(field.Key,field.Value,Context.Country.Timezone),TextWrapping=TextWrapping.Wrap});
rows.Children.Add(new Expander{Header="Данные заказа до изменений",Content=original,HorizontalAlignment=HorizontalAlignment.Stretch});
RenderCheckoutFields(editable,version,ct,true);
rows.Children.Add(linesPanel);
lines.Rebuild();
var frozen=entry.FrozenCommandId;
var session=new AmendmentSession{page=this,buffer=amendmentBuffer!,entry=entry,context=context,orderId=orderId,version=version,ct=ct};
var picker=new AmendmentPickerController{page=this,lines=lines,buffer=amendmentBuffer!,entry=entry,linesPanel=linesPanel,context=context,orderId=orderId,frozen=frozen,editable=editable,version=version,ct=ct};
Button("Добавить позицию",picker.PublishChanges,editable);
Button("Сохранить черновик",picker.SaveDraft,editable);
// When the original order must be re-checked after sign-in, only a save-and-check action is
// offered.
if(entry.NeedsRebind&&editable){
Text("После входа нужно проверить актуальность исходного заказа. Черновик сохранён.",16);
Button("Проверить актуальность заказа",session.SaveAmendmentAsync,true);
}
// Submission stays disabled while that re-check is pending.
Button("Отправить изменения",session.FreezeAndSubmitAmendmentAsync,editable&&!entry.NeedsRebind);
Button("Отложить изменения и закрыть",session.CancelEditAsync,editable);
Button("Загрузить новую версию заказа",()=>lines.ReloadFromOrder(this,new RoutedEventArgs()),editable);
if(frozen!=null){
// A frozen command with no journal entry raises "intent_missing".
var intent=await Services.Journal.GetAsync(Scope,frozen,ct)??throw new CoreApiException("intent_missing");
await Guard(version,ct);
if(intent.Unresolved)ShowIntent(intent,version,ct,picker.OnIntentResolved);
else if(intent.State is CoreIntentState.Rejected or CoreIntentState.Cancelled)Button("Исправить сохранённый черновик",picker.Reopen,CanWrite);
Text("Отправленные данные сохранены без изменений. Проверка статуса доступна без загрузки заказа.",16);
}
}
/// <summary>
/// If the buffer has unsaved edits, the navigation is cancelled, the buffer is flushed, and the
/// same back, forward or navigate action is replayed with `leavingAfterSave` set.
/// </summary>
protected override async void OnNavigatingFrom(NavigatingCancelEventArgs e){
if(!leavingAfterSave&&active&&(checkoutBuffer?.IsDirty??false)){
e.Cancel=true;
// Target, parameter and mode are copied before awaiting because the replay is built from them
// after the original event has been cancelled.
var version=generation;var target=e.SourcePageType;var parameter=e.Parameter;var mode=e.NavigationMode;
try{
// Input is blocked while the flush runs.
rows.IsHitTestVisible=false;
await checkoutBuffer.FlushAsync();
// If the page was cleared or reloaded during the flush, the navigation is dropped.
if(!active||version!=generation)return;
leavingAfterSave=true;
if(mode==NavigationMode.Back)Frame.GoBack();
else if(mode==NavigationMode.Forward)Frame.GoForward();
else Frame.Navigate(target,parameter);
}catch(Exception error){if(active&&version==generation)status.Text="Черновик не сохранён. "+Message(error);}
finally{if(active)rows.IsHitTestVisible=true;}
return;
}
base.OnNavigatingFrom(e);
}
/// <summary>
/// Sets up checkout fields for an order draft. When editable, each save rewrites the stored draft
/// only if its revision still matches `checkoutRevision`.
/// </summary>
void CheckoutFields(CoreOrderDraft draft,bool editable,long version,CancellationToken ct){
var context=Context;
// Protected fields are projected out unless the role and permissions allow them.
checkoutForm=draft.EffectiveForm().Project(CoreCheckoutSchema.CanSeeProtected(context.ServerRole,context.Permissions));
checkoutRevision=draft.Revision;
CoreCheckoutEditBuffer? buffer=editable?new CoreCheckoutEditBuffer(async form=>{
await Guard(version,ct);
var saved=await Services.Cart.UpdateAsync(context,draft.OrderId,d=>{
// Example: a draft is loaded at revision 5 and the next save is accepted as revision 6, so
// `checkoutRevision` becomes 6. If another writer had reached revision 6 first, the check fails
// with "draft_conflict".
if(d.Revision!=Interlocked.Read(in checkoutRevision))throw new CoreApiException("draft_conflict");
return d with{Form=form};},ct);
await Guard(version,ct);
Interlocked.Exchange(ref checkoutRevision,saved.Revision);}):null;
checkoutBuffer=buffer;
checkoutCapture=buffer==null?null:new Action<CoreCheckoutRawForm>(buffer.Capture);
if(buffer!=null){
buffer.Failed+=error=>DispatcherQueue.TryEnqueue(()=>{if(active&&version==generation&&ReferenceEquals(checkoutBuffer,buffer))status.Text="Черновик не сохранён. Нажмите «Сохранить изменения» для повтора.";});
buffer.Saved+=()=>DispatcherQueue.TryEnqueue(()=>{if(active&&version==generation&&ReferenceEquals(checkoutBuffer,buffer)&&!buffer.IsDirty)status.Text="Черновик сохранён.";});
}
RenderCheckoutFields(editable,version,ct);
}
/// <summary>
/// Creates one expander per field group and passes the panels, keyed by group title, to
/// `RenderCheckoutInputs`. Then it adds a hint and the directory fill buttons.
/// </summary>
void RenderCheckoutFields(bool editable,long version,CancellationToken ct,bool amendment=false){
var context=Context;
var allowed=CoreCheckoutSchema.CanSeeProtected(context.ServerRole,context.Permissions);
var containers=new Dictionary<string,StackPanel>();
foreach(var group in CoreCheckoutPresentation.Groups){
// A group is left out when none of its fields would be shown.
if(!group.Fields.Any(key=>ShowsCheckoutField(key,allowed,amendment)))continue;
var panel=new StackPanel{Spacing=10};containers[group.Title]=panel;
// Only the "Заказчик" group starts expanded.
rows.Children.Add(new Expander{Header=group.Title,Content=panel,IsExpanded=group.Title=="Заказчик",HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch});
}
RenderCheckoutInputs(containers,context,allowed,editable,amendment,version,ct);
Text(amendment&&editable?"Поля и позиции сохраняются в черновик автоматически. Перед отправкой проверьте все изменения.":editable?"Поля заказа сохраняются автоматически. Изменения позиций сохраните кнопкой «Сохранить изменения». Перед оформлением проверьте заполненные разделы.":"Данные формы доступны для просмотра.",16);
foreach(var pair in new[]{("clients","Заполнить из клиента"),("deceased","Заполнить из умершего"),("cemeteries","Выбрать кладбище")})
Button(pair.Item2,()=>FillFromDirectoryAsync(pair,version,ct),editable);
}
/// <summary>
/// Read-only display of checked-out order data. It does nothing when the readback is null.
/// </summary>
void CheckoutReadback(CoreOrderCheckoutReadback? readback){
if(readback==null)return;
foreach(var group in CoreCheckoutPresentation.Groups){
var panel=new StackPanel{Spacing=6};
foreach(var key in group.Fields){
// When a phone field is absent, its masked form is shown instead if one exists.
if(readback.Fields.Fields.TryGetValue(key,out var value))panel.Children.Add(new TextBlock{Text=CoreCheckoutPresentation.Label(key)+": "+CoreCheckoutPresentation.Display(key,value,Context.Country.Timezone),TextWrapping=TextWrapping.Wrap});
else if(key==CoreCheckoutKey.ClientPhone&&readback.ClientPhoneMasked is{} phone)panel.Children.Add(new TextBlock{Text="Телефон заказчика: "+phone});
else if(key==CoreCheckoutKey.GuidePhone&&readback.GuidePhoneMasked is{} guide)panel.Children.Add(new TextBlock{Text="Покажет место на кладбище (тел.): "+guide});
}
// Groups with nothing to show are omitted.
if(panel.Children.Count>0)rows.Children.Add(new Expander{Header=group.Title,Content=panel,IsExpanded=group.Title=="Заказчик",HorizontalAlignment=HorizontalAlignment.Stretch});
}
}
App App=>(App)Microsoft.UI.Xaml.Application.Current;
CoreOrderWorkspace Services=>App.CoreOrders;
PresentationContext Context=>route!.Context;
CoreDataScope Scope=>new CoreDataScope(Context.UserId,Context.TenantId);
/// <summary>
/// Requires a writable service and one of five server roles.
/// </summary>
bool CanWrite=>Context.Service.CanWrite&&Context.ServerRole is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE";
public CoreOrderPage(){
rows=new StackPanel{Spacing=12,Padding=new Thickness(24),MaxWidth=900,HorizontalAlignment=HorizontalAlignment.Stretch};
status=new TextBlock{TextWrapping=TextWrapping.Wrap};
Content=new ScrollViewer{Content=rows};
// Unloading clears the page, which cancels pending work and invalidates the current generation.
Unloaded+=(_,_)=>Clear();
}
protected override void OnNavigatedTo(NavigationEventArgs e){
base.OnNavigatedTo(e);
Clear();
// Only the three amendment modes load data. Any other parameter shows a message only.
if(e.Parameter is CoreOrderNavigation navigation&&navigation.Mode is "amendment" or "amendments" or "amendment-copy"){
route=navigation;active=true;Load();return;
}
Text("Предварительный просмотр недоступен в этой сборке.",16);
}
public event Action<string>? OrderDetailsRequested;
protected override void OnNavigatedFrom(NavigationEventArgs e){
Clear();
base.OnNavigatedFrom(e);
}
void Clear(){
checkoutBuffer=null;checkoutCapture=null;checkoutForm=null;
amendmentOriginalForm=null;amendmentView=null;amendmentCatalog=null;
leavingAfterSave=false;active=false;generation++;
// Cancels and disposes the token source of the previous load.
stop?.Cancel();stop?.Dispose();stop=null;
rows.Children.Clear();status.Text="";route=null;
}
void Text(string text,int size=16){
rows.Children.Add(new TextBlock{Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap});
}
/// <summary>
/// Adds a button whose click is ignored after a `Clear`. During the action the button and the whole
/// panel are disabled, so actions cannot overlap.
/// </summary>
void Button(string title,Func<Task> action,bool enabled=true){
var version=generation;
var button=new Button{Content=title,IsEnabled=enabled};
button.Click+=async(_,_)=>{
if(!active||version!=generation)return;
button.IsEnabled=false;rows.IsHitTestVisible=false;
try{await action();}
catch(Exception error){if(active&&version==generation)status.Text=Message(error);}
finally{if(active){rows.IsHitTestVisible=true;if(version==generation)button.IsEnabled=enabled;}}
};
rows.Children.Add(button);
}
}

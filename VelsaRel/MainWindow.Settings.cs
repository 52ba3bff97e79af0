/*
 * Builds the settings page of the main window and keeps device preferences in a JSON file in the
 * data folder. Navigation switches to a drop-down on narrow widths, and each section (history,
 * themes, languages, model keys) fills the same settingsContent stack. Every preference change
 * goes through SavePreferences, which updates the in-memory preferences only after the file is
 * written. The modelConnectionTest field lets only one connection test run at a time, and it keeps
 * a cancelled or replaced test from overwriting the notice. Most actions end by redrawing the area
 * they changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window{
/// <summary>
/// Cancels any running test first so it cannot post a notice after the key is gone. The provider
/// and edit list are cleared only when this provider is the current one. If saving that change
/// fails, the change is still applied in memory, so this session stops using the deleted key. On a
/// file error, RenderComposer is skipped, but the settings panel is always redrawn.
/// </summary>
void RemoveModelSettingsKey(ModelProvider provider){CancelModelConnectionTest();try{File.Delete(KeyPath(provider));if(preferences.Provider==provider.Id)if(!SavePreferences(preferences with{Provider=null,EditProviders=Array.Empty<string>()}))preferences=preferences with{Provider=null,EditProviders=Array.Empty<string>()};modelSettingsNotice="已移除此设备上的密钥。";RenderComposer();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){modelSettingsNotice="无法移除本机密钥，请重试。";}DrawModelSettings();}

async Task TestModelConnection(ModelProvider provider)
{
// A second click while a test is running does nothing.
if(modelConnectionTest!=null)return;
var request=new CancellationTokenSource();
try
{
// Storing the source before redrawing lets the panel show the test as running. The cleared notice
// hides the result of any earlier test.
modelConnectionTest=request;modelSettingsNotice=null;DrawModelSettings();
try
{
var key=LoadKey(provider);
// Returning here still runs the finally block below, which clears the field and redraws the panel
// with this notice.
if(string.IsNullOrWhiteSpace(key)){modelSettingsNotice="找不到已保存的 API Key，请重新保存。";return;}
await model.TestAsync(provider,SelectedModel(provider),key,request.Token);
// The result is posted only if this request is still the current one. If the field was cleared or
// replaced meanwhile, the result is dropped.
if(modelConnectionTest==request)modelSettingsNotice="连接成功，模型已返回有效的示例待办。";
}
catch(OperationCanceledException) when(request.IsCancellationRequested){}
catch(Exception error) when(error is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or FormatException)
{
// Order matters: HTTP status checks come before the type groups. 401 or 403 points to the key or
// account, and 402 or 429 points to quota or rate limits. Parse errors mean the model's sample was
// unusable. Any other HTTP status, and a cancellation not caused by this token, falls to the
// generic network message.
if(modelConnectionTest==request)modelSettingsNotice=
(error is HttpRequestException {StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden} ? "服务商拒绝访问，请检查 API Key 和账号权限。" : error is HttpRequestException {StatusCode: System.Net.HttpStatusCode.PaymentRequired or System.Net.HttpStatusCode.TooManyRequests} ? "服务商报告余额、额度或请求频率受限。" : error is InvalidDataException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException ? "模型暂未返回可用的示例待办。" : error is System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or IOException ? "无法访问本机密钥，请重试。" : error is FormatException ? "请输入有效的 API Key。" : "连接测试失败，请检查网络或稍后重试。");
}
finally
{
// Only the owning test resets the field and redraws, so a newer test's state is left untouched.
if(modelConnectionTest==request){modelConnectionTest=null;DrawModelSettings();}
}
}
finally{request?.Dispose();}
}

/// <summary>
/// Device preferences live in the data folder next to other app data.
/// </summary>
static string PreferencesPath=>Path.Combine(DataFolder,"windows-preferences.json");
void LoadPreferences()
{
// A missing file leaves the current preferences as they are. A file that deserializes to null
// falls back to defaults. On any read error, the earlier values are kept and a warning is shown.
try{if(File.Exists(PreferencesPath))preferences=JsonSerializer.Deserialize<DevicePreferences>(File.ReadAllText(PreferencesPath))??new DevicePreferences();}
catch(Exception error)when(error is IOException or UnauthorizedAccessException or JsonException){Report("无法读取本机设置。",InfoBarSeverity.Warning);}
}
/// <summary>
/// Returns false after reporting the error, so callers can skip work that depends on the new value.
/// </summary>
bool SavePreferences(DevicePreferences next)
{
// A unique temp name keeps overlapping saves from writing to the same file.
var temporaryPath=PreferencesPath+"."+Guid.NewGuid().ToString("N");
// The full JSON is written to the temp file first and then moved over the real file, so a failed
// write never leaves a half-written preferences file. The in-memory preferences change only after
// the move succeeds.
try{Directory.CreateDirectory(DataFolder);File.WriteAllText(temporaryPath,JsonSerializer.Serialize(next));File.Move(temporaryPath,PreferencesPath,true);preferences=next;return true;}
catch(Exception error)when(error is IOException or UnauthorizedAccessException){Report("设置无法保存，请检查本机存储。",InfoBarSeverity.Error);return false;}
finally{try{File.Delete(temporaryPath);}catch(Exception error)when(error is IOException or UnauthorizedAccessException){}}
}

void RenderSettings()
{
mainContent.Children.Add(Heading("设置",38));
var sections=new[]{("history","已完成任务","\uE73E"),("theme","外观","\uE790"),("language","语言","\uE774"),("models","模型","\uE950"),("about","关于","\uE946"),("memory","记忆","\uE82D"),("backup","备份","\uE8F1")};
// For an unknown settingsPage this yields a default tuple with a null title, so the label falls
// back to the generic heading.
var current=sections.FirstOrDefault(item=>item.Item1==settingsPage);
settingsContent=Stack(12);settingsContent.Children.Add(Label(current.Item2??"设置",21,true));
// A width of 0 means the workspace has not been laid out yet, so the wide layout is used.
compactSettings=workspace.ActualWidth > 0 && workspace.ActualWidth < 410;
if(compactSettings)
{
// An unknown page gives -1 from FindIndex, which is raised to 0 so the first section shows as
// selected.
var selector=new ComboBox{ItemsSource=sections.Select(item=>item.Item2).ToArray(),SelectedIndex=Math.Max(0,Array.FindIndex(sections,item=>item.Item1==settingsPage))};
Name(selector,"设置分类");
selector.SelectionChanged+=(_,_)=>{if(selector.SelectedIndex>=0)SelectSettingsSection(sections[selector.SelectedIndex].Item1);};
mainContent.Children.Add(selector);mainContent.Children.Add(settingsContent);
}
else
{
var navigation=Stack(3);
// A divider splits memory and the sections after it from the rest. The current section is marked
// both visually (accent tint) and for assistive technology.
foreach(var section in sections){if(section.Item1=="memory")navigation.Children.Add(Divider());var button=QuietButton(section.Item2,()=>SelectSettingsSection(section.Item1));button.HorizontalAlignment=HorizontalAlignment.Stretch;button.Padding=new(8,7,8,7);var content=Stack(8,true);content.Children.Add(Glyph(section.Item3,14,accent));content.Children.Add(Label(section.Item2,13,section.Item1==settingsPage));button.Content=content;if(section.Item1==settingsPage){button.Background=new SolidColorBrush(WithOpacity(accent.Color,27));AutomationProperties.SetItemStatus(button,"当前栏目");}navigation.Children.Add(button);}
var border=new Border{Child=navigation,Width=138,Padding=new(0,0,10,0),BorderBrush=ResourceBrush("DividerStrokeColorDefaultBrush"),BorderThickness=new(0,0,1,0)};
mainContent.Children.Add(Split(border,settingsContent));
}
// For an unknown page only the heading and title are shown.
switch(settingsPage){case"history":History();break;case"theme":Appearance();break;case"language":Languages();break;case"models":Models();break;case"memory":Memory();break;case"backup":Backup();break;case"about":About();break;}
}

void History()
{
// Completed tasks are grouped by local calendar day, newest first. The recap covers today plus the
// six days before it; for example, on the 10th it starts from the 4th. The copy button appears
// only when that window has at least one task.
var groups=snapshot.Tasks.Where(task=>task.CompletedAt!=null).GroupBy(task=>DateOnly.FromDateTime(task.CompletedAt!.Value.LocalDateTime)).OrderByDescending(group=>group.Key).ToArray();var pastWeek=groups.Where(group=>group.Key>=DateOnly.FromDateTime(DateTime.Now).AddDays(-6)).SelectMany(group=>group.Select(task=>"- "+task.Title)).ToArray();if(pastWeek.Length>0){var report="# 近七天完成了 "+pastWeek.Length+" 项\n"+string.Join("\n",pastWeek);settingsContent.Children.Add(Button("复制最近七天回顾",()=>CopyReport(report,"回顾已复制，可用于周报")));}
if(groups.Length==0)settingsContent.Children.Add(Empty("还没有已完成的任务。"));
// Within each day, tasks are listed with the latest completion first.
foreach(var group in groups){var section=Stack(5);section.Children.Add(Label(group.Key.ToString("yyyy年M月d日",Chinese),13,true,this.Secondary));foreach(var task in group.OrderByDescending(task=>task.CompletedAt)){var row=Split(Glyph("\uE73E",11,accent),Label(task.Title,14));row.MinHeight=23;section.Children.Add(row);}settingsContent.Children.Add(section);}
}
void Appearance()
{
var panel=new VariableSizedWrapGrid{Orientation=Orientation.Horizontal};
foreach(var theme in new[]{("purple","淡紫"),("green","松绿"),("blue","深蓝")})
{
// The preview uses this theme's palette for the current light or dark mode: a gradient sidebar
// column, accent lines and a wash bar.
var palette=PaletteFor(theme.Item1,shell.ActualTheme==ElementTheme.Dark);var preview=new Grid{Width=138,Height=80,Background=ColorBrush(palette.Paper),CornerRadius=new(5)};preview.ColumnDefinitions.Add(new(){Width=new(33)});preview.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});preview.Children.Add(new Border{Background=Gradient(ColorBrush(palette.SideStart).Color,ColorBrush(palette.SideEnd).Color,false)});var content=Stack(5);content.Padding=new(7,6,7,0);content.Children.Add(Label("Today",14,true,ColorBrush(palette.Accent)));foreach(var width in new[]{75,67,77})content.Children.Add(new Border{Background=ColorBrush(palette.Accent,42),Width=width,Height=2,HorizontalAlignment=HorizontalAlignment.Left});content.Children.Add(new Border{Background=ColorBrush(palette.Wash),Height=13,Margin=new(0,5,0,0),CornerRadius=new(3)});Grid.SetColumn(content,1);preview.Children.Add(content);
// The theme is applied and the page re-rendered only if the save succeeded. The selected card gets
// a thicker accent border and an item status for screen readers.
var themeCard=Stack(6);themeCard.Children.Add(preview);themeCard.Children.Add(Label(theme.Item2,13,true));var selected=preferences.Theme==theme.Item1;var button=Button(theme.Item2,()=>{if(!SavePreferences(preferences with{Theme=theme.Item1}))return;ApplyTheme();RenderPage();});Name(button,theme.Item2);if(selected)AutomationProperties.SetItemStatus(button,"已选择");button.BorderBrush=selected?accent:ResourceBrush("CardStrokeColorDefaultBrush");button.BorderThickness=new(selected?2:1);button.Content=themeCard;button.Margin=new(0,0,8,8);panel.Children.Add(button);
}
settingsContent.Children.Add(panel);settingsContent.Children.Add(Empty("浅色和深色模式跟随 Windows。"));
}
void Languages()
{
settingsContent.Children.Add(Label("界面语言",16,true));
foreach(var choice in new[]{("system","跟随系统"),("zh-CN","简体中文")})
{
var radio=new RadioButton{GroupName="InterfaceLanguage",Content=choice.Item2,IsChecked=preferences.Language==choice.Item1};
// The save result is ignored here because SavePreferences already reports a failure.
radio.Click+=(_,_)=>SavePreferences(preferences with{Language=choice.Item1});
settingsContent.Children.Add(radio);
}
settingsContent.Children.Add(Empty("系统语言没有对应的语言包时，界面使用简体中文。"));
settingsContent.Children.Add(Divider());
// values and the display names match by index. An unknown stored speech language maps to 0, the
// follow-system option.
var values=new[]{"system","zh-CN","en-US"};var speech=new ComboBox{Header="语音识别语言",ItemsSource=new[]{"跟随系统","普通话","英语（美国）"},SelectedIndex=Math.Max(0,Array.IndexOf(values,preferences.SpeechLanguage))};speech.SelectionChanged+=(_,_)=>{if(speech.SelectedIndex>=0)SavePreferences(preferences with{SpeechLanguage=values[speech.SelectedIndex]});};settingsContent.Children.Add(speech);
}
}

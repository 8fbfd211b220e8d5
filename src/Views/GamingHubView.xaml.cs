/*
 * Shows a gaming dashboard that switches between a live card, when a game or emulator is detected,
 * and an idle card with a readiness summary. Loaded subscribes to the guardian's log event and
 * Unloaded removes the subscription. Each log line schedules at most one pending Refresh on the UI
 * thread. Refresh works out the guardian state, shows or collapses the cards, and delegates to
 * PaintLive or PaintIdle. It then updates the shared guardian tile. Clicks either navigate the
 * host window by a tag or open the sensitivity dialog.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Windows; using System.Windows.Input; using System.Windows.Media; using TelneVia.Models; using TelneVia.Services;
namespace TelneVia.Views {
public partial class GamingHubView:System.Windows.Controls.UserControl{
/// <summary>
/// _guardianHooked tracks whether OnGuardianLog is attached. _refreshQueued is 1 while a dispatched
/// refresh is pending.
/// </summary>
bool _guardianHooked; int _refreshQueued;
public GamingHubView(){InitializeComponent();Loaded+=OnLoaded;Unloaded+=OnUnloaded;}
/// <summary>
/// Treats the placeholder strings "None" and "None detected", compared case-insensitively, the same
/// as blank, so they never count as a detected title.
/// </summary>
static bool HasValue(string s)=>!string.IsNullOrWhiteSpace(s)&&!s.Equals("None",StringComparison.OrdinalIgnoreCase)&&!s.Equals("None detected",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// The flag keeps repeated Loaded events from attaching the handler twice.
/// </summary>
void OnLoaded(object s,RoutedEventArgs e){if(!_guardianHooked){MainWindow.Guardian.OnLog+=OnGuardianLog;_guardianHooked=true;}Refresh();}
void OnUnloaded(object s,RoutedEventArgs e){if(!_guardianHooked)return;MainWindow.Guardian.OnLog-=OnGuardianLog;_guardianHooked=false;}
/// <summary>
/// CompareExchange lets only the first log line in a burst queue work, and later lines are dropped
/// until the flag clears. The flag is reset before Refresh runs, so a log line that arrives during
/// painting queues one more pass. IsLoaded skips painting after the view has been unloaded.
/// </summary>
void OnGuardianLog(string _){if(Interlocked.CompareExchange(ref _refreshQueued,1,0)!=0)return;Dispatcher.BeginInvoke(new Action(()=>{Interlocked.Exchange(ref _refreshQueued,0);if(IsLoaded)Refresh();}));}
/// <summary>
/// running needs both a running guardian and a Pro license, while detecting is a running guardian
/// without Pro, so at most one of them is true. The emulator pid is preferred, and the game pid is
/// used only when the emulator pid is not positive.
/// </summary>
void Refresh(){try{var g=MainWindow.Guardian;var pro=MainWindow.LicMgr?.License?.IsPro??false;var running=(g?.IsRunning??false)&&pro;var detecting=g?.IsRunning==true&&!pro;var emuPid=g==null?0:(g.LastEmulatorPid>0?g.LastEmulatorPid:g.LastGamePid);var emu=g?.LastActiveEmulator;var game=g?.LastDetectedGame;
// Any positive pid or any real name is enough to show the live card.
var live=emuPid>0||HasValue(emu)||HasValue(game);
var success=(Brush)FindResource("SuccessBrush");var info=(Brush)FindResource("CyanBrush");var warn=(Brush)FindResource("WarnBrush");var muted=(Brush)FindResource("TextMutedBrush");var txt=(Brush)FindResource("TextBrush");
LiveCard.Visibility=live?Visibility.Visible:Visibility.Collapsed;IdleCard.Visibility=live?Visibility.Collapsed:Visibility.Visible;ReadyRow.Visibility=live?Visibility.Collapsed:Visibility.Visible;
if(live)PaintLive(emu,game,running,detecting,g,success,info,warn,muted,txt);else PaintIdle(running,detecting,success,info,warn,muted);
// A cycle at 14:05:09 yields "On · last cycle 14:05:09". With no cycle recorded, an em dash is
// shown.
var c=g?.LastCycleTime.HasValue==true?g.LastCycleTime.Value.ToString("HH:mm:ss"):"—";
GuardianTileStatus.Text=running?"On · last cycle "+c:(detecting?"On · free engines · last cycle "+c:"Off — tap to start");GuardianTileStatus.Foreground=running?success:(detecting?info:(Brush)FindResource("TextDimBrush"));GuardianTileDot.Fill=running?success:(detecting?info:muted);
}catch{}}
void PaintIdle(bool running,bool detecting,Brush success,Brush info,Brush warn,Brush muted){
int total=GameProfileManager.AllProfiles.Length;int pcTotal=PcGameProfile.BuiltInProfiles.Length;bool hKey=MainWindow.Overlay?.HotkeyRegistered??false;
string hk=hKey?"opens with Ctrl+Shift+F":"opens from the FPS Overlay page (the hotkey is taken)";
string ready=$"{total} mobile and {pcTotal} PC profiles are ready, and the overlay {hk}.";
IdleDot.Fill=muted;IdleTitle.Text="No game running";
IdleSub.Text=running?"Guardian is armed and tunes the moment a game or emulator starts. "+ready:(detecting?"Detection is armed for everyone — auto-tuning is Pro. "+ready:"Guardian is off, so nothing is being watched right now. "+ready);
// The stripe uses the info colour when the guardian is running in either mode and the warning
// colour when it is off.
IdleStripe.Background=(running||detecting)?info:warn;
IdleActionNote.Text=running?"armed · tunes automatically":(detecting?"detection only — Pro auto-tunes":"currently off");
RcGuardianText.Text=running?"Guardian armed":(detecting?"Guardian detecting":"Guardian off");RcGuardianDot.Fill=running?success:(detecting?info:warn);
bool ov=MainWindow.Overlay?.IsVisible??false;RcOverlayText.Text=ov?"Overlay showing":(hKey?"Overlay · Ctrl+Shift+F":"Overlay · open to show");RcOverlayDot.Fill=ov?success:muted;
RcProfilesText.Text=$"{total} mobile · {pcTotal} PC profiles";
}
void PaintLive(string emu,string game,bool running,bool detecting,GuardianService g,Brush success,Brush info,Brush warn,Brush muted,Brush txt){
LiveGameName.Text=HasValue(game)?game:(HasValue(emu)?emu:"Game detected");
LiveSourceText.Text=HasValue(emu)?((HasValue(game)?"running in "+emu:emu+" · emulator")):"native PC game";
FpsValueText.Text="—";FpsSubText.Text=(MainWindow.Overlay?.IsVisible??false)?"overlay is showing it live":((MainWindow.Overlay?.HotkeyRegistered??false)?"Ctrl+Shift+F for the live number":"open the FPS Overlay for the live number");
var svc=MainWindow.Gpn;var rcp=svc?.ActiveReceipt;var rel=svc?.EngagedRelay;
// The city comes from the receipt first, then from the engaged relay, and finally falls back to
// the literal "Relay".
if(rcp!=null||rel!=null){var city=!string.IsNullOrWhiteSpace(rcp?.RelayCity)?rcp!.RelayCity:(rel!=null&&!string.IsNullOrWhiteSpace(rel.City)?rel.City:"Relay");
RouteValueText.Text=city;RouteValueText.Foreground=success;
var gain=rcp==null?0:(rcp.DirectMs-rcp.RelayedMs);var reason=rcp?.WinReason??svc?.EngagedWinReason??"";
var forced=string.Equals(reason,"forced",StringComparison.OrdinalIgnoreCase);var trusted=GpnReceipt.IsProvenWinReason(reason);
// With DirectMs 48 and RelayedMs 31, gain is 17 and a proven reason gives "engaged · 17 ms
// faster". If connect-first is unconfirmed, the text becomes "est. 17 ms". A gain of 0.5 or less,
// or an unproven reason, falls back to the pinned or plain wording.
RouteSubText.Text=gain>0.5&&trusted?(rcp!.ConnectFirst&&!rcp.ConnectFirstConfirmed?$"engaged · est. {gain:0} ms faster":$"engaged · {gain:0} ms faster"):(forced?"engaged · pinned by you":"engaged");
}else{RouteValueText.Text="Direct";RouteValueText.Foreground=muted;RouteSubText.Text="no relay engaged";}
var activeId=MainWindow.ProfileMgr?.ActiveProfileId;
// The active id is matched only against mobile profiles. If nothing matches, the count of
// optimized PC games is shown instead.
var prof=string.IsNullOrWhiteSpace(activeId)?null:GameProfileManager.AllProfiles.FirstOrDefault(p=>p.Id==activeId);
if(prof!=null){ProfileValueText.Text=prof.Name;ProfileValueText.Foreground=txt;ProfileSubText.Text=$"applied · {MainWindow.SysInfo.Tier} tier settings";}
else{int pcActive=MainWindow.PcGameMgr?.OptimizedGameIds.Count??0;
if(pcActive>0){ProfileValueText.Text=pcActive==1?"1 PC profile":$"{pcActive} PC profiles";ProfileValueText.Foreground=txt;ProfileSubText.Text="applied from PC Games";}
else{ProfileValueText.Text="None applied";ProfileValueText.Foreground=muted;ProfileSubText.Text="Guardian applies one when it matches a title";}}
var cyc=g?.LastCycleTime.HasValue==true?g.LastCycleTime.Value.ToString("HH:mm:ss"):"—";
if(running){GuardianValueText.Text="Tuning";GuardianValueText.Foreground=success;GuardianSubText.Text="last cycle "+cyc;}
else if(detecting){GuardianValueText.Text="Detecting";GuardianValueText.Foreground=info;GuardianSubText.Text="auto-tuning is Pro";}
else{GuardianValueText.Text="Off";GuardianValueText.Foreground=warn;GuardianSubText.Text="nothing is being tuned";}
LiveDotEl.Fill=(Brush)FindResource("FpsBrush");
}
/// <summary>
/// The clicked element's string Tag is the page name handed to the host window, and elements
/// without a string Tag do nothing.
/// </summary>
void Nav_Click(object s,MouseButtonEventArgs e){if(!IsLoaded)return;if(s is System.Windows.FrameworkElement f&&f.Tag is string page)(Window.GetWindow(this) as MainWindow)?.NavigateTo(page);}
/// <summary>
/// The calculator opens modally, owned by this view's window, and any failure is shown in a warning
/// box with a sanitized message.
/// </summary>
void Sensitivity_Click(object s,MouseButtonEventArgs e){if(!IsLoaded)return;try{new SensitivityWindow{Owner=Window.GetWindow(this)}.ShowDialog();}catch(Exception ex){MessageBox.Show("Couldn't open the calculator: "+SecurityHelper.SanitizeError(ex),"BRUTAL Optimizer",MessageBoxButton.OK,MessageBoxImage.Warning);}}
}}

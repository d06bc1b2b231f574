/*
 * Loads the launcher's main window from an embedded XAML resource and wires its buttons, combo
 * boxes, slider, title bar and tray menu to the LauncherController, which holds the state and does
 * the work. Controller changes and new log lines only set ChangeSignal flags. A 150 ms
 * background-priority timer takes those flags and redraws, so a burst of events becomes one
 * repaint. Refresh copies controller state into named elements, re-applies the release theme only
 * when its reference changes, and hides or shows the window as GameWindowState.Observe reports on
 * the launched game. Async actions run through Start, which logs failures and refreshes
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Image=System.Windows.Controls.Image;

namespace ObdeDex {
public sealed class WindowShell:IDisposable {
    public readonly Window Window;
    private readonly LauncherController controller;
    private readonly DispatcherTimer poll=new DispatcherTimer();
    /// <summary>
    /// Background priority lets ticks run after input and rendering work already queued on the
    /// dispatcher.
    /// </summary>
    private readonly DispatcherTimer display=new DispatcherTimer(DispatcherPriority.Background);
    /// <summary>
    /// Set by controller.Changed; the display timer calls Refresh only when Take returns true.
    /// </summary>
    private readonly ChangeSignal displayChanges=new ChangeSignal();
    private readonly ChangeSignal logChanges=new ChangeSignal();
    private readonly GameWindowState gameWindow=new GameWindowState();
    private readonly System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// The news list last rendered, compared by reference, so new items appear only when the
    /// controller replaces its News list rather than changing it in place.
    /// </summary>
    private List<NewsItem> displayedNews;
    /// <summary>
    /// True while code sets the slider, profile or recommendation box, so their handlers do not
    /// untick the recommendation or recompute memory.
    /// </summary>
    private bool changingPerformance;
    private readonly System.IO.FileSystemWatcher contentChanges;
    private bool exiting;
    /// <summary>
    /// The Settings form is filled on the first visit only; Refresh clears this when the game
    /// observer signals a return, so the next visit reads the settings again.
    /// </summary>
    private bool settingsLoaded;
    private string page="Home";
    private readonly UiLanguage language=new UiLanguage();
    private bool changingLanguage;
    /// <summary>
    /// Last banner path, logo path and theme applied, so Refresh reloads images and colours only
    /// when the controller's values change.
    /// </summary>
    private string bannerPath;
    private string logoPath;
    private ReleaseTheme appliedTheme;

    /// <summary>
    /// Returns null when no element has that name or it is of another type, so a renamed XAML
    /// element fails with a NullReferenceException where it is used.
    /// </summary>
    private T Find<T>(string name) where T:class { return Window.FindName(name) as T; }
    /// <summary>
    /// Parses hex strings such as "#252748" or named colours such as "Transparent" with a new
    /// BrushConverter on each call.
    /// </summary>
    private static System.Windows.Media.Brush Color(string value) { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value); }
    public WindowShell(LauncherController controller) {
        this.controller=controller;
        using System.IO.Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ObdeDex.MainWindow.xaml");
        Window=(Window)XamlReader.Load(stream);
        WindowFrame.Apply(Window,true);
        Window.Icon=Branding.Image("AppLogo");
        // SourceInitialized is the first point where the window handle exists, and the handle
        // becomes the parent for sign-in UI; Loaded sets it again.
        Window.SourceInitialized+=delegate { if(controller.Authentication is Authentication authentication) authentication.ParentWindow=new System.Windows.Interop.WindowInteropHelper(Window).Handle; };
        Find<Image>("AppLogoImage").Source=Branding.Image("AppLogo");
        Find<Image>("HeroBannerImage").Source=Branding.Banner();
        language.Capture(Window); language.Apply(controller.Settings.Language);
        // Setting the combo under changingLanguage stops SelectionChanged from sending the initial
        // value back to SetLanguage.
        changingLanguage=true; Find<ComboBox>("LanguageCombo").SelectedValue=controller.Settings.Language; changingLanguage=false;
        Find<ComboBox>("LanguageCombo").SelectionChanged+=delegate {
            if(changingLanguage)return;
            try {
                controller.SetLanguage(Convert.ToString(Find<ComboBox>("LanguageCombo").SelectedValue));
                // Navigate is re-run so the page title is translated too.
                language.Apply(controller.Settings.Language); Navigate(page); Refresh();
            }catch(UserError error) {
                // On a rejected language the combo returns to the stored one, again under the
                // guard so the handler does not run a second time.
                changingLanguage=true; Find<ComboBox>("LanguageCombo").SelectedValue=controller.Settings.Language; changingLanguage=false;
                controller.Message=error.Message; Refresh();
            }
        };
        // A double click toggles maximised and normal; otherwise the press starts DragMove, which
        // needs the left button held down.
        Find<Grid>("TitleBar").MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e) { if(e.ClickCount==2) Window.WindowState=Window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized; else Window.DragMove(); };
        Bind("NavHome",delegate { Navigate("Home"); });
        Bind("NavPack",delegate { Navigate("Pack"); });
        Bind("NavNews",delegate { Navigate("News"); });
        Bind("NavSettings",delegate { Navigate("Settings"); });
        Bind("NavLogs",delegate { Navigate("Logs"); });
        Bind("HeroPackButton",delegate { Navigate("Pack"); });
        Bind("AllNewsButton",delegate { Navigate("News"); });
        Bind("AccountHelpButton",delegate { Navigate("Settings"); });
        Bind("CopyAccountHelpButton",delegate {
            if(!string.IsNullOrEmpty(controller.AccountHelpDetail))Clipboard.SetText(controller.AccountHelpDetail);
        });
        Bind("MinimizeButton",delegate { Window.WindowState=WindowState.Minimized; });
        Bind("CloseButton",delegate { Window.Close(); });
        Bind("AccountButton",delegate {
            // When signed in, the button opens its context menu by code with PlacementTarget set
            // to the button; when signed out it starts sign-in.
            if(controller.MicrosoftAccountConnected){var button=Find<Button>("AccountButton");button.ContextMenu.PlacementTarget=button;button.ContextMenu.IsOpen=true;}
            else Start(controller.SignInAsync);
        });
        BindAsync("HomeCheckButton",controller.CheckAsync);
        BindAsync("PackCheckButton",controller.CheckAsync);
        var accountMenu=new ContextMenu();
        var change=new MenuItem{Header="Hesabı değiştir"}; change.Click+=delegate{Start(controller.SignInAsync);}; accountMenu.Items.Add(change);
        var signOut=new MenuItem{Header="Hesaptan çık"}; signOut.Click+=delegate{ try{controller.SignOut();}catch(UserError error){controller.Message=error.Message;Refresh();} }; accountMenu.Items.Add(signOut);
        Find<Button>("AccountButton").ContextMenu=accountMenu;
        // Headers are translated each time the menu opens, so a language change after construction
        // shows up.
        accountMenu.Opened+=delegate { change.Header=UiLanguage.Text("Hesabı değiştir",controller.Settings.Language); signOut.Header=UiLanguage.Text("Hesaptan çık",controller.Settings.Language); };
        BindAsync("VerifyButton",controller.VerifyAsync);
        BindAsync("PlayButton",controller.PlayAsync);
        // Rollback starts only when the user answers Yes to the confirmation.
        Bind("RollbackButton",delegate { if(MessageBox.Show(Window,"Yönetilen paket dosyaları önceki sürüme dönecek. Dünyalar ve kişisel ayarlar korunacak. Minecraft kapalı olmalı. Devam edilsin mi?","Önceki paket",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes) Start(controller.RollbackAsync); });
        Bind("SaveSettingsButton",SaveSettings);
        // The Windows Forms folder dialog is disposable and opens at the path already in the box.
        Bind("BrowseGameButton",delegate { using var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="ObdeDex oyun klasörünü seç",SelectedPath=Find<TextBox>("GameDirectoryBox").Text}; if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK) Find<TextBox>("GameDirectoryBox").Text=dialog.SelectedPath; });
        Bind("BrowseJavaButton",delegate { var dialog=new Microsoft.Win32.OpenFileDialog{Title="64 bit Java 25 seç",Filter="Java (java.exe)|java.exe"}; if(dialog.ShowDialog(Window)==true) Find<TextBox>("JavaBox").Text=dialog.FileName; });
        Find<Slider>("MemorySlider").ValueChanged+=delegate(object sender,RoutedPropertyChangedEventArgs<double> e) {
            // Shows whole gigabytes: a slider value of 6.7 reads "6 GB".
            Find<TextBlock>("MemoryLabel").Text=((int)e.NewValue)+" GB";
            // A move by the user unticks the recommended-memory box; moves made by code under
            // changingPerformance leave it alone.
            if(!changingPerformance)Find<CheckBox>("RecommendedMemoryCheck").IsChecked=false;
        };
        Find<ComboBox>("GraphicsProfileCombo").SelectionChanged+=delegate {
            if(changingPerformance)return;
            // Picking a profile turns the recommendation back on and moves the slider to it; if
            // the box was unticked, its Checked handler applies the recommendation as well.
            Find<CheckBox>("RecommendedMemoryCheck").IsChecked=true; UpdateMemoryRecommendation(true);
        };
        Find<CheckBox>("RecommendedMemoryCheck").Checked+=delegate { if(!changingPerformance)UpdateMemoryRecommendation(true); };
        controller.Changed+=OnChanged;
        controller.Log.Added+=delegate { logChanges.Set(); };
        display.Interval=TimeSpan.FromMilliseconds(150);
        // The && means the log flag is taken only on the Logs page, so it stays set until the user
        // opens that page.
        display.Tick+=delegate { if(displayChanges.Take())Refresh(); if(page=="Logs"&&logChanges.Take())RefreshLogs(); };
        display.Start();
        tray=new System.Windows.Forms.NotifyIcon{Text="ObdeDex Launcher",Icon=Branding.Icon(),Visible=true};
        // Tray items raise Windows Forms events, and each action is passed to the WPF dispatcher
        // with BeginInvoke.
        var menu=new System.Windows.Forms.ContextMenuStrip(); menu.Items.Add("ObdeDex'i aç",null,delegate { Window.Dispatcher.BeginInvoke(new Action(Show)); }); menu.Items.Add("Güncellemeleri kontrol et",null,delegate { Window.Dispatcher.BeginInvoke(new Action(delegate{ Start(controller.CheckAsync); })); }); menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); menu.Items.Add("Çıkış",null,delegate { Window.Dispatcher.BeginInvoke(new Action(Exit)); }); tray.ContextMenuStrip=menu;
        tray.DoubleClick+=delegate { Window.Dispatcher.BeginInvoke(new Action(Show)); };
        // With close-to-tray on, closing only hides the window unless Exit or Closed has set
        // exiting first.
        Window.Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e) { if(!exiting&&controller.Settings.CloseToTray){e.Cancel=true;Window.Hide();} };
        // Closing for real disposes the shell, which also disposes the controller.
        Window.Closed+=delegate { exiting=true; Dispose(); };
        controller.StartBackgroundUpdates();
        // Watches only news-store.json under the store's content folder; the constructor fails if
        // that folder does not exist.
        contentChanges=new System.IO.FileSystemWatcher(System.IO.Path.Combine(controller.Store.Root,"content"),"news-store.json") { NotifyFilter=System.IO.NotifyFilters.FileName|System.IO.NotifyFilters.LastWrite };
        System.IO.FileSystemEventHandler refreshContent=delegate {
            // Watcher events come on another thread, so the check is sent to the dispatcher unless
            // it is shutting down; a single save can raise several events and start several
            // checks.
            if(!Window.Dispatcher.HasShutdownStarted)Window.Dispatcher.BeginInvoke(new Action(delegate{Start(controller.CheckAsync);}));
        };
        // Renamed uses a different delegate type, so it is wrapped to reuse the same handler.
        contentChanges.Changed+=refreshContent;contentChanges.Created+=refreshContent;contentChanges.Renamed+=delegate(object s,System.IO.RenamedEventArgs e){refreshContent(s,e);};
        contentChanges.EnableRaisingEvents=true;
        // After the window loads: set the sign-in parent, show Home, draw once, then start the
        // controller's initialisation.
        Window.Loaded+=delegate { if(controller.Authentication is Authentication authentication) authentication.ParentWindow=new System.Windows.Interop.WindowInteropHelper(Window).Handle; Navigate("Home"); Refresh(); Start(controller.InitializeAsync); };
    }
    /// <summary>
    /// A UserError shows its message in the status bar; any other exception is replaced by a
    /// generic text, so its details never reach the label.
    /// </summary>
    private void Bind(string name,Action action) { Find<Button>(name).Click+=delegate { try { action(); } catch(Exception ex) { controller.Message=ex is UserError?ex.Message:"İşlem tamamlanamadı."; Refresh(); } }; }
    private void BindAsync(string name,Func<Task> action) { Bind(name,delegate { Start(action); }); }
    /// <summary>
    /// async void, but every exception, including one thrown before the first await, is caught and
    /// logged by type name only. The window refreshes after success or failure.
    /// </summary>
    private async void Start(Func<Task> action) {
        try { await action(); }
        catch(Exception ex) { controller.Log.Write("İşlem tamamlanamadı ["+ex.GetType().Name+"]"); }
        Refresh();
    }
    private void OnChanged() { displayChanges.Set(); }
    private void Navigate(string target) {
        page=target;
        // Each page name maps to a "<name>Page" element and a "Nav<name>" button; only the target
        // page is visible, and its button takes the theme button colour, or #252748 when no theme
        // is set.
        foreach(string name in new[]{"Home","Pack","News","Settings","Logs"}) {
            Find<FrameworkElement>(name+"Page").Visibility=name==target?Visibility.Visible:Visibility.Collapsed;
            Find<Button>("Nav"+name).Background=Color(name==target?controller.TargetTheme==null?"#252748":controller.TargetTheme.Button:"Transparent");
            Find<Button>("Nav"+name).Foreground=Color(name==target?"#96CBFF":"#8495C5");
        }
        Find<TextBlock>("PageTitle").Text=UiLanguage.Text(target=="Home"?"Keşfet":target=="Pack"?"Modpaketi":target=="News"?"Duyurular":target=="Settings"?"Ayarlar":"Kayıtlar",controller.Settings.Language);
        // Settings are read into the form lazily, on the first visit or after a reset.
        if(target=="Settings"&&!settingsLoaded)LoadSettings();
        if(target=="Logs")RefreshLogs();
        if(target=="News")RefreshNews();
    }
    private void LoadSettings() {
        // The in-game profile request is imported only when the launcher is idle and the game is
        // not running; if it fails, the form still loads the stored settings and a message is
        // shown.
        if(!controller.Busy&&!controller.GameRunning){try{controller.ImportPerformanceRequest();}catch{controller.Message="Oyun içi profil seçimi okunamadı; aşağıdan seçip ayarları kaydet.";}}
        changingPerformance=true; var settings=controller.Settings;
        // MemoryMb 6144 gives a slider value of 6.0.
        Find<Slider>("MemorySlider").Value=settings.MemoryMb/1024.0;
        Find<ComboBox>("GraphicsProfileCombo").SelectedValue=settings.GraphicsProfile??"";
        Find<CheckBox>("RecommendedMemoryCheck").IsChecked=settings.RecommendedMemory;
        changingPerformance=false;
        // Runs after the guard is cleared and with apply false, so only the label is updated.
        UpdateMemoryRecommendation(false);
        Find<TextBox>("GameDirectoryBox").Text=settings.GameDirectory; Find<TextBox>("JavaBox").Text=settings.JavaPath;
        Find<CheckBox>("BackgroundCheck").IsChecked=settings.BackgroundUpdates; Find<CheckBox>("TrayCheck").IsChecked=settings.CloseToTray;
        settingsLoaded=true;
    }
    private void SaveSettings() {
        // A new Settings object is built from the form; Channel and Language are copied from the
        // current settings because the form has no fields for them.
        var settings=new Settings{
            GraphicsProfile=Convert.ToString(Find<ComboBox>("GraphicsProfileCombo").SelectedValue),
            RecommendedMemory=Find<CheckBox>("RecommendedMemoryCheck").IsChecked==true,
            MemoryMb=(int)Find<Slider>("MemorySlider").Value*1024,
            JavaPath=Find<TextBox>("JavaBox").Text.Trim(), GameDirectory=Find<TextBox>("GameDirectoryBox").Text.Trim(),
            Channel=controller.Settings.Channel,
            Language=controller.Settings.Language,
            BackgroundUpdates=Find<CheckBox>("BackgroundCheck").IsChecked==true, CloseToTray=Find<CheckBox>("TrayCheck").IsChecked==true
        };
        controller.SaveSettings(settings);
    }
    private void Refresh() {
        // The timer and Start can still call in during shutdown, when elements must not be
        // touched.
        if(Window.Dispatcher.HasShutdownStarted)return;
        Find<TextBlock>("MemoryLabel").Text=((int)Find<Slider>("MemorySlider").Value)+" GB";
        if(page=="Settings")UpdateMemoryRecommendation(false);
        // A negative result from Observe hides the window and a positive one shows it again and
        // reloads settings. Zero leaves it as it is.
        int gameEvent=gameWindow.Observe(controller.LaunchedGameRunning);
        if(gameEvent<0)Window.Hide();
        else if(gameEvent>0){settingsLoaded=false;Show();if(page=="Settings")LoadSettings();}
        Find<TextBlock>("StatusLabel").Text=UiLanguage.Text(controller.Message,controller.Settings.Language);
        // The tooltip keeps the message untranslated.
        Find<TextBlock>("StatusLabel").ToolTip=controller.Message;
        bool accountProblem=!string.IsNullOrEmpty(controller.AccountHelpDetail);
        Find<Button>("AccountHelpButton").Visibility=accountProblem?Visibility.Visible:Visibility.Collapsed;
        Find<Border>("AccountHelpCard").Visibility=accountProblem?Visibility.Visible:Visibility.Collapsed;
        Find<TextBox>("AccountHelpBox").Text=controller.AccountHelpDetail??"";
        if(bannerPath!=controller.ThemeBannerPath) {
            bannerPath=controller.ThemeBannerPath;
            // If a theme banner cannot load, the built-in banner is used; the logo below is
            // handled the same way.
            try{Find<Image>("HeroBannerImage").Source=bannerPath==null?Branding.Banner():Branding.LocalImage(bannerPath);}catch{Find<Image>("HeroBannerImage").Source=Branding.Banner();}
        }
        if(logoPath!=controller.ThemeLogoPath) {
            logoPath=controller.ThemeLogoPath;
            try{Find<Image>("AppLogoImage").Source=logoPath==null?Branding.Image("AppLogo"):Branding.LocalImage(logoPath);}catch{Find<Image>("AppLogoImage").Source=Branding.Image("AppLogo");}
        }
        if(!ReferenceEquals(appliedTheme,controller.TargetTheme)) {
            // A null theme falls back to the defaults of a new ReleaseTheme; Navigate afterwards
            // recolours the active nav button.
            appliedTheme=controller.TargetTheme; var theme=appliedTheme??new ReleaseTheme();
            Find<TextBlock>("PackNameLabel").Text=theme.Title; Find<TextBlock>("FooterPackName").Text=theme.Title;
            Window.Background=Color(theme.Background); Find<Grid>("TitleBar").Background=Color(theme.Background);
            Find<Border>("FooterPanel").Background=Color(theme.Background);
            foreach(string name in new[]{"PlayButton","HeroPackButton","SaveSettingsButton","PackCheckButton"})Find<Button>(name).Background=Color(theme.Accent);
            foreach(string name in new[]{"VerifyButton","RollbackButton"})Find<Button>(name).Background=Color(theme.Button);
            Find<ProgressBar>("ProgressBar").Foreground=Color(theme.Accent);
            Navigate(page);
        }
        Find<ProgressBar>("ProgressBar").Value=controller.Progress;
        // The title is written on every refresh, not only when the theme reference changes.
        if(controller.TargetTheme!=null)Find<TextBlock>("PackNameLabel").Text=Find<TextBlock>("FooterPackName").Text=controller.TargetTheme.Title;
        // The bar is indeterminate only while busy with no progress value yet.
        Find<ProgressBar>("ProgressBar").IsIndeterminate=controller.Busy&&controller.Progress<=0;
        Find<TextBlock>("AccountLabel").Text=controller.AccountName;Find<TextBlock>("AccountSubtitle").Text=UiLanguage.Text(controller.AccountSubtitle,controller.Settings.Language);
        Find<Button>("AccountButton").ToolTip=controller.AccountName+"\n"+controller.AccountSubtitle;
        System.Windows.Automation.AutomationProperties.SetName(Find<Button>("AccountButton"),controller.MicrosoftAccountConnected?"Microsoft hesabı bağlı: "+controller.AccountName:"Microsoft hesabını bağla");
        Find<TextBlock>("ServerNameLabel").Text=controller.ServerName;
        Find<TextBlock>("ServerLabel").Text=UiLanguage.Text(controller.ServerStatus,controller.Settings.Language); Find<TextBlock>("ServerLabel").Foreground=Color(controller.ServerState=="online"?"#83D7B0":"#9CB6E9");
        Find<TextBlock>("UpdateLabel").Text=UiLanguage.Text(controller.UpdateStatus,controller.Settings.Language);
        // Every action button is off while busy; Play, Verify and Rollback are restricted further
        // below.
        foreach(string name in new[]{"PlayButton","AccountButton","HomeCheckButton","PackCheckButton","VerifyButton","RollbackButton","SaveSettingsButton"})Find<Button>(name).IsEnabled=!controller.Busy;
        Find<TextBlock>("PlayLabel").Text=UiLanguage.Text(controller.GameRunning?"Oyunda":controller.Busy?"Hazırlanıyor":"Oyna",controller.Settings.Language);Find<Button>("PlayButton").IsEnabled=!controller.Busy&&!controller.GameRunning;
        try {
            InstalledPackInfo info=controller.PackInfo;
            bool hasPack=info.HasPack; string unavailable=controller.PlayUnavailableReason;
            // An empty PlayUnavailableReason means the game can start; any other text becomes the
            // tooltip and disables Play. A null reason throws here and lands in the catch.
            Find<Button>("PlayButton").ToolTip=unavailable.Length==0?"Minecraft'ı başlat":unavailable; if(unavailable.Length>0)Find<Button>("PlayButton").IsEnabled=false;
            // Order of precedence: preparing a themed version while busy, then an invalid pack
            // record, then the installed version, then no pack.
            Find<TextBlock>("PackVersionLabel").Text=UiLanguage.Text(controller.Busy&&controller.TargetTheme!=null?controller.TargetTheme.Version+" · hazırlanıyor":info.Invalid?"Paket kaydı kontrol edilmeli":hasPack?LauncherController.DisplayVersion(info.Version):"Henüz bir paket yüklenmedi",controller.Settings.Language);
            Find<TextBlock>("PackDetailLabel").Text=hasPack?"NeoForge "+info.NeoForge+" · "+info.FileCount+" yönetilen dosya. Güncellemeler oyun kapanınca uygulanır.":"Yayın bağlantısı tamamlandığında paket otomatik hazırlanacak.";
            Find<Button>("VerifyButton").IsEnabled=hasPack&&!controller.Busy;Find<Button>("RollbackButton").IsEnabled=hasPack&&!controller.Busy&&!controller.GameRunning;
        }catch(Exception){Find<TextBlock>("PackVersionLabel").Text="Paket kaydı kontrol edilmeli";}
        // Cheap on most ticks, because RefreshNews returns at once when the list reference has not
        // changed.
        if(page=="Home"||page=="News")RefreshNews();
    }
    private void UpdateMemoryRecommendation(bool apply) {
        string profile=Convert.ToString(Find<ComboBox>("GraphicsProfileCombo").SelectedValue);
        // An empty profile means memory is chosen by hand, so no figures are shown.
        if(string.IsNullOrEmpty(profile)){Find<TextBlock>("MemoryRecommendationLabel").Text=controller.Settings.Language=="en_us"?"Choose memory manually.":"RAM miktarını elle seçebilirsin.";return;}
        int target=PerformanceProfiles.TargetMb(profile),value=PerformanceProfiles.RecommendMb(profile,PerformanceProfiles.PhysicalMb());
        // Integer division gives whole gigabytes: a target of 6144 reads "6 GB".
        Find<TextBlock>("MemoryRecommendationLabel").Text=controller.Settings.Language=="en_us"?"Profile recommendation: "+target/1024+" GB · suitable for this PC: "+value/1024+" GB. You can lower it.":"Profil önerisi: "+target/1024+" GB · bu bilgisayara uygun: "+value/1024+" GB. İstersen azaltabilirsin.";
        // With apply, the slider moves to the value that fits this PC, under the guard so the box
        // stays ticked.
        if(apply){changingPerformance=true;Find<Slider>("MemorySlider").Value=value/1024.0;changingPerformance=false;}
    }
    private void RefreshNews() {
        if(ReferenceEquals(displayedNews,controller.News))return;
        displayedNews=controller.News;
        // Both panels are cleared and rebuilt from scratch each time the list changes.
        StackPanel panel=Find<StackPanel>("HomeNews"),archive=Find<StackPanel>("NewsList"); panel.Children.Clear();archive.Children.Clear(); if(controller.News.Count==0){
            // No published news yet – show descriptive placeholder cards instead of blank space.
            panel.Children.Add(Text("Yeni hikâyeler yakında burada.",13,"#A5C3F4"));
            panel.Children.Add(Text("Duyurular, etkinlikler ve sürüm notları tek bir yerde.",11,"#6E7BAE",7));
            var placeholder=new Border{Style=(Style)Window.Resources["Card"]};
            var stack=new StackPanel();
            stack.Children.Add(Text("Henüz yayımlanmış duyuru yok.",17,"#AFD1FF"));
            stack.Children.Add(Text("Yeni haberler geldiğinde burada görünecek.",13,"#7888BB",10));
            placeholder.Child=stack;
            archive.Children.Add(placeholder);
            return;
        }
        // The item at index 0 is shown as the latest; dates are in local time, in day.month.year
        // form.
        var latest=controller.News[0]; panel.Children.Add(Text(latest.Title,14,"#B5DDFF"));panel.Children.Add(Text(latest.PublishedUtc.ToLocalTime().ToString("dd.MM.yyyy")+"  ·  "+NewsRepository.TypeName(latest.Type),10,"#7485B6",7));
        // Every item, the latest included, gets a card in the archive with date and type, title
        // and body.
        foreach(var item in controller.News){var card=new Border{Style=(Style)Window.Resources["Card"],Margin=new Thickness(0,0,0,14)};var stack=new StackPanel();stack.Children.Add(Text(item.PublishedUtc.ToLocalTime().ToString("dd.MM.yyyy")+"  ·  "+NewsRepository.TypeName(item.Type),10,"#7792CA"));stack.Children.Add(Text(item.Title,19,"#B8E0FF",9));stack.Children.Add(Text(item.Body,13,"#8A9ED2",12));card.Child=stack;archive.Children.Add(card);}
    }
    /// <summary>
    /// Builds a wrapping text block with a font size, brush colour and top margin in
    /// device-independent units.
    /// </summary>
    private static TextBlock Text(string text,double size,string color,double top=0) { return new TextBlock { Text=text,FontSize=size,Foreground=Color(color),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,top,0,0)}; }
    private void RefreshLogs() {
        var box=Find<TextBox>("LogBox");
        // The whole log snapshot replaces the text each time, then the box scrolls to the newest
        // line.
        box.Text=string.Join(Environment.NewLine,controller.Log.Snapshot());
        box.ScrollToEnd();
    }
    /// <summary>
    /// Unknown page names are ignored.
    /// </summary>
    public void PreviewPage(string name) { if(new[]{"Home","Pack","News","Settings","Logs"}.Contains(name))Navigate(name); }
    public void SavePreview(string path) {
        Window.UpdateLayout();var content=(FrameworkElement)Window.Content;
        // The image is the content's laid-out size plus its margins, rounded up, at 96 DPI.
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth+content.Margin.Left+content.Margin.Right),(int)Math.Ceiling(content.ActualHeight+content.Margin.Top+content.Margin.Bottom),96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(Window);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // The path is checked before its folder is created; File.Create overwrites an existing
        // file.
        SafePath.Check(path);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));using var stream=File.Create(path);encoder.Save(stream);
    }
    /// <summary>
    /// Restores a minimised window as well as showing a hidden one.
    /// </summary>
    public void Show() { Window.Show(); Window.WindowState=WindowState.Normal; Window.Activate(); }
    public void Exit() { exiting=true; Window.Close(); }
    /// <summary>
    /// The tray icon is hidden before it is disposed so it does not stay in the notification area;
    /// the controller is disposed last.
    /// </summary>
    public void Dispose() { display.Stop(); poll.Stop(); contentChanges.Dispose(); tray.Visible=false; tray.Dispose(); controller.Dispose(); }
}
}

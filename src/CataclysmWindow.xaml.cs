/*
 * Code-behind for a launcher window that swaps page content in a single scroll panel, or shows an
 * embedded book reader, and drives the account, shop, client patching and game launch. Each page
 * method rebuilds the panel through Heading and then adds its own controls. Button work goes
 * through Run, which shares the busy flag with CheckLauncherUpdate and ChooseFolder, so only one
 * operation runs at a time and Play stays disabled meanwhile. The transfer token source is shared
 * by patching and auto-login, so CANCEL DOWNLOAD stops whichever started last. In preview mode no
 * stored credentials are loaded, and Run, Open and the update check do nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using NorraNor.Services;
namespace NorraNor;
public partial class CataclysmWindow:Window
{
    /// <summary>
    /// The settings object is loaded once and mutated in place; every change is followed by Save so
    /// the file matches the window's state.
    /// </summary>
    readonly bool preview;private readonly RealmApi api=new();private readonly PatchService patches=new();private readonly Settings settings=Settings.Load();
    /// <summary>
    /// busy is set and cleared only on the UI thread by Run and CheckLauncherUpdate; transfer is
    /// replaced, disposing the previous one, whenever a new patch or auto-login operation starts.
    /// </summary>
    private CancellationTokenSource? transfer;bool busy;string? username;
    GameCredential? gameCredential;readonly AutoLoginService autoLogin=new();
    public CataclysmWindow(bool preview=false)
    {this.preview=preview;InitializeComponent();
    // In preview the API token and stored game credential stay null, so no page makes signed-in
    // requests from saved state.
    api.Token=preview?null:CredentialVault.LoadSession();
    gameCredential=preview?null:CredentialVault.LoadGame();
    // The launcher update check runs before Refresh; when a newer release is installed the
    // application shuts down, so Refresh is never reached.
    Home();Loaded+=async(_,_)=>{if(!preview)await CheckLauncherUpdate();if(!preview)await Refresh();};
    // Closing cancels any running download or login and releases the HTTP client and the embedded
    // browser.
    Closed+=(_,_)=>{transfer?.Cancel();api.Dispose();BookBrowser.Dispose();};}
    /// <summary>
    /// Builds a wrapping text block whose line height is 1.5 times the font size; for example, the
    /// default size 14 gives 21, with 16 pixels of space below.
    /// </summary>
    TextBlock Text(string value,int size=14,string color="#B7ADA0")=>new(){Text=value,FontSize=size,Foreground=(System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!,TextWrapping=TextWrapping.Wrap,LineHeight=size*1.5,Margin=new Thickness(0,0,0,16)};
    void Heading(string label,string title,string description="")
    {BooksPanel.Visibility=Visibility.Collapsed;ContentScroll.Visibility=Visibility.Visible;ContentPanel.Margin=new Thickness(50,42,50,42);ContentScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;ContentPanel.Children.Clear();
    ContentPanel.Children.Add(Text(label.ToUpperInvariant(),10,"#E8BC7E"));
    var t=Text(title,34,"#F0E5D1");t.FontFamily=new System.Windows.Media.FontFamily("Georgia");ContentPanel.Children.Add(t);
    // The label is always child 0 and the title child 1; a description is added only when it is
    // non-empty, and Home depends on this ordering.
    if(description!="")ContentPanel.Children.Add(Text(description));}
    /// <summary>
    /// The click handler invokes the delegate directly, so async work must be wrapped in Run by the
    /// caller.
    /// </summary>
    Button Action(string label,Action run){var b=new Button{Content=label,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,4,12,10)};b.Click+=(_,_)=>run();return b;}
    Border Card(UIElement child)=>new(){Child=child,Padding=new Thickness(24),Margin=new Thickness(0,0,18,18),
    Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235,20,24,27)),
    BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(77,61,43)),
    BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4)};
    void Home(){Heading("Lormetor Deathsquad - Cataclysm 4.3.4","A world reforged.\nA legacy reborn.","");
    // Tighter margins let the two-line title, the short copy, both actions and the feature tiles
    // fit the first viewport, so no action sits below a long list.
    ContentPanel.Margin=new Thickness(42,22,42,18);
    // Home passes an empty description, so child index 1 is the title text block that Heading
    // created, and it is restyled here.
    var heading=(TextBlock)ContentPanel.Children[1];heading.FontSize=38;heading.LineHeight=46;heading.Margin=new Thickness(0,0,0,12);
    var intro=Text("Return to a shattered Azeroth. Forge your Ascendant, discover forgotten power, and make this world your own.",15);intro.MaxWidth=520;intro.HorizontalAlignment=HorizontalAlignment.Left;intro.LineHeight=22;intro.Margin=new Thickness(0,0,0,16);ContentPanel.Children.Add(intro);
    var actions=new StackPanel{Orientation=Orientation.Horizontal};
    // Verification is wrapped in Run so that it respects the busy lock and reports errors in the
    // status line.
    actions.Children.Add(Action("BEGIN YOUR LEGACY",()=>Open("/register")));actions.Children.Add(Action("VERIFY & UPDATE",()=>Run(()=>Update(false))));ContentPanel.Children.Add(actions);
    var grid=new Grid{Margin=new Thickness(0,18,0,0)};for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
    int column=0;foreach(var item in new[]{("YOUR ASCENDANT","Build beyond a single class with custom Legacies."),("A SHATTERED WORLD","Cataclysm zones and atmospheric weather."),("COLLECT YOUR LEGACY","Keep your favorite appearances as your gear evolves.")}){
    // Only the first two tiles get a 16-pixel right margin, which leaves gaps between the three
    // equal columns but none at the right edge.
    StackPanel stack=new();var label=Text(item.Item1,10,"#E8BC7E");label.Margin=new Thickness(0,0,0,10);stack.Children.Add(label);var value=Text(item.Item2,12,"#B7ADA0");value.Margin=new Thickness(0);stack.Children.Add(value);var card=Card(stack);card.Padding=new Thickness(18);card.Margin=new Thickness(0,0,column<2?16:0,0);Grid.SetColumn(card,column++);grid.Children.Add(card);}
    ContentPanel.Children.Add(grid);ContentScroll.ScrollToTop();}
    /// <summary>
    /// Any failure, including a missing JSON property, is caught here and shown as the status text
    /// instead of being raised into the Loaded handler.
    /// </summary>
    async Task Refresh(){try{var status=await api.Send("realm/status");RealmText.Text=$"RALDEZA Cataclysm | {(status.GetProperty("online").GetBoolean()?"ONLINE":"OFFLINE")} | {status.GetProperty("players")} players | 15595";
    // The account lookup runs only when a session token exists; the returned name is also kept for
    // prefilling the game login form.
    if(api.Token!=null){var me=await api.Send("account/me");username=me.GetProperty("username").GetString();AccountButton.Content=username!;}}catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// News runs through Run, so a failed request leaves the heading on screen and the error
    /// appears in the status line.
    /// </summary>
    async Task News(){Heading("From the realm","News from the ashes","");var news=await api.Send("launcher/news");foreach(var item in news.GetProperty("items").EnumerateArray()){var stack=new StackPanel();stack.Children.Add(Text(item.GetProperty("title").GetString()!,23,"#E8BC7E"));stack.Children.Add(Text(item.GetProperty("body").GetString()!));ContentPanel.Children.Add(Card(stack));}}
    public Task OpenBooksForVerification()=>Books();
    /// <summary>
    /// The browser core is created only on the first call. Later calls just swap the scroll panel
    /// for the reader and leave the current page as it is.
    /// </summary>
    async Task Books()
    {
        ContentScroll.Visibility=Visibility.Collapsed;BooksPanel.Visibility=Visibility.Visible;
        if(BookBrowser.CoreWebView2==null)
        {
            Directory.CreateDirectory(Settings.Root);
            // The browser profile lives in its own folder under the settings root, which is
            // created first so the environment has a place to write its data.
            var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,Path.Combine(Settings.Root,"BooksWebView2"));
            await BookBrowser.EnsureCoreWebView2Async(environment);
            var view=BookBrowser.CoreWebView2;
            // A null core after initialization is raised as an IOException, which Run turns into a
            // status message.
            if(view==null)throw new IOException("The WebView2 reader could not initialize.");
            view.Settings.IsPasswordAutosaveEnabled=false;view.Settings.IsGeneralAutofillEnabled=false;
            view.NavigationStarting+=(_,args)=>
            {
                if(args.Uri=="about:blank")return;
                // Navigation is allowed only for an absolute https URI on one of the two listed
                // hosts whose path starts with the book prefix; every other URI is cancelled with
                // an explanation.
                if(!Uri.TryCreate(args.Uri,UriKind.Absolute,out var uri)||uri.Scheme!="https"||(uri.Host!="www.raldeza.info"&&uri.Host!="raldeza.info")||!uri.AbsolutePath.StartsWith("/book/",StringComparison.Ordinal))
                {args.Cancel=true;StatusText.Text="The embedded reader stays in the RALDEZA Books library.";}
            };
            // Marking new-window requests as handled without supplying a window keeps popups and
            // target links from opening anywhere.
            view.NewWindowRequested+=(_,args)=>args.Handled=true;
            view.NavigationCompleted+=(_,args)=>StatusText.Text=args.IsSuccess?"Books library loaded. Choose a book to continue reading.":"The library could not load. Use Open in browser to retry.";
            BookBrowser.Source=new Uri("https://www.raldeza.info/book/");
        }
    }

    private void BooksClick(object s,RoutedEventArgs e)=>Run(Books);
    /// <summary>
    /// The reader returns to the library root only after its core exists; before the first Books
    /// call this button does nothing.
    /// </summary>
    private void LibraryClick(object s,RoutedEventArgs e){if(BookBrowser.CoreWebView2!=null)BookBrowser.CoreWebView2.Navigate("https://www.raldeza.info/book/");}
    private void ExternalBooksClick(object s,RoutedEventArgs e)=>Open("/book/");
    void GameLogin()
    {
        Heading("Game sign-in","Automatic WoW login","The Cataclysm bridge signs in when you click Play and stops at character selection. It never chooses a character for you.");
        var panel=new StackPanel{Width=410,HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(Text("GAME ACCOUNT",10,"#E8BC7E"));
        // The account field is prefilled from the stored game credential, else from the signed-in
        // name, else left empty.
        var name=new TextBox{Text=gameCredential?.Username??username??"",MaxLength=16};panel.Children.Add(name);
        panel.Children.Add(Text("GAME PASSWORD",10,"#E8BC7E"));
        var password=new PasswordBox{MaxLength=16};panel.Children.Add(password);
        // The box starts checked when the vault still holds a game credential, so saving again
        // keeps it remembered by default.
        var remember=new CheckBox{Content="Remember securely for this Windows user",Foreground=Foreground,Margin=new Thickness(0,0,0,18),IsChecked=CredentialVault.LoadGame()!=null};panel.Children.Add(remember);
        // The name must not be blank or whitespace and the password must not be empty. The trimmed
        // name and the password become the in-memory credential, and the password box is cleared.
        // The vault then saves or deletes the credential according to the checkbox, and auto-login
        // is switched on in settings.
        panel.Children.Add(Action("ENABLE AUTO-LOGIN",()=>{var value=password.Password;if(string.IsNullOrWhiteSpace(name.Text)||value.Length==0){StatusText.Text="Enter your game account and password.";return;}gameCredential=new(name.Text.Trim(),value);password.Clear();if(remember.IsChecked==true)CredentialVault.SaveGame(gameCredential);else CredentialVault.ForgetGame();settings.AutoLoginEnabled=true;settings.Save();StatusText.Text="Automatic WoW sign-in enabled. Click Play when ready.";Home();}));
        panel.Children.Add(Action("DISABLE & FORGET GAME LOGIN",()=>{gameCredential=null;password.Clear();CredentialVault.ForgetGame();settings.AutoLoginEnabled=false;settings.Save();StatusText.Text="Automatic sign-in disabled; saved game credentials removed.";Home();}));
        ContentPanel.Children.Add(Card(panel));
    }
    void Account()
    {Heading("Your Cataclysm account",username??"Welcome back",username==null?"Sign in to view your characters and shop balance. Your game password is not saved.":"Your website and launcher use your Cataclysm game account.");
    // The signed-in branch returns after adding its actions, so the sign-in form below appears
    // only when no username is known.
    if(username!=null){ContentPanel.Children.Add(Action("GAME AUTO-LOGIN SETTINGS",GameLogin));
        ContentPanel.Children.Add(Action("MANAGE ACCOUNT ↗",()=>Open("/account")));
        // The finally block clears the token, names, stored credentials and auto-login setting
        // even when the logout request fails; Run then shows that failure after the page has
        // switched to the signed-out form.
        ContentPanel.Children.Add(Action("SIGN OUT",()=>Run(async()=>{try{await api.Send("auth/logout",new{});}finally{api.Token=null;username=null;gameCredential=null;settings.AutoLoginEnabled=false;settings.Save();CredentialVault.ForgetGame();CredentialVault.SaveSession(null);AccountButton.Content="Sign in";Account();}})));return;}
    var table=new StackPanel{Width=370,HorizontalAlignment=HorizontalAlignment.Left};table.Children.Add(Text("ACCOUNT NAME",10,"#E8BC7E"));var name=new TextBox{MaxLength=16};table.Children.Add(name);
    table.Children.Add(Text("PASSWORD",10,"#E8BC7E"));var password=new PasswordBox{MaxLength=16};table.Children.Add(password);
    // The password is read and cleared before the request, so the box is empty even when login
    // throws. On success the token is stored in the vault and the page redraws in its signed-in
    // form.
    table.Children.Add(Action("SIGN IN",()=>Run(async()=>{var secret=password.Password;password.Clear();var result=await api.Send("auth/login",new{login=name.Text,password=secret});api.Token=result.GetProperty("token").GetString();CredentialVault.SaveSession(api.Token);username=result.GetProperty("username").GetString();AccountButton.Content=username;Account();StatusText.Text="Signed in to your Cataclysm account.";})));
    table.Children.Add(Action("CREATE ACCOUNT ↗",()=>Open("/register")));ContentPanel.Children.Add(Card(table));}
    /// <summary>
    /// Without a session token the shop shows the sign-in page instead of requesting anything.
    /// </summary>
    async Task Shop(){if(api.Token==null){Account();StatusText.Text="Sign in to visit the quartermaster.";return;}
    // The character list is read once and reused for every product's selector.
    var me=await api.Send("account/me");var catalog=await api.Send("shop/catalog");Heading("The quartermaster","Forge your next chapter",$"{catalog.GetProperty("points")} Embers · {catalog.GetProperty("tokens")} Tokens. Purchases arrive by in-game mail, including while your character is online.");var all=me.GetProperty("characters").EnumerateArray().ToArray();
    // Clone lets the product element be read later from the purchase handler without relying on
    // the parsed response it came from.
    var grid=new WrapPanel();foreach(var item in catalog.GetProperty("items").EnumerateArray()){var product=item.Clone();var stack=new StackPanel{Width=265};stack.Children.Add(Text(product.GetProperty("name").GetString()!,23,"#E8BC7E"));stack.Children.Add(Text(product.GetProperty("description").GetString()!,12));stack.Children.Add(Text($"{product.GetProperty("point_cost")} Embers · {product.GetProperty("token_cost")} Tokens",12,"#E8BC7E"));
    var select=new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Guid"};foreach(var character in all)select.Items.Add(new Destination(character.GetProperty("guid").GetInt32(),character.GetProperty("name").GetString()!));stack.Children.Add(select);
    // One key is made per card each time the shop is drawn, so repeated purchase clicks on the
    // same card send the same request_key until the page is rebuilt.
    var requestKey=Guid.NewGuid().ToString("N");
    // A missing character choice is raised as an exception so Run shows it. Declining the
    // confirmation returns without a request, and a successful purchase redraws the shop with
    // fresh balances and keys.
    stack.Children.Add(Action("PURCHASE",()=>Run(async()=>{if(select.SelectedItem is not Destination target)throw new IOException("Choose one of your characters.");if(MessageBox.Show(this,$"Purchase {product.GetProperty("name").GetString()} for {target.Name}?","Confirm purchase",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;var result=await api.Send("shop/purchase",new{item_id=product.GetProperty("item_id").GetInt32(),character_guid=target.Guid,request_key=requestKey});StatusText.Text=result.GetProperty("message").GetString();await Shop();})));
    grid.Children.Add(Card(stack));}if(grid.Children.Count==0)ContentPanel.Children.Add(Text("The quartermaster is preparing new Cataclysm stock."));ContentPanel.Children.Add(grid);ContentPanel.Children.Add(Action("ORDER HISTORY ↗",()=>Open("/account")));}
    /// <summary>
    /// This method guards busy itself instead of going through Run. When a release is found it
    /// downloads the file, starts the replacement with the expected hash, and shuts the application
    /// down; otherwise it reports the current version.
    /// </summary>
    async Task CheckLauncherUpdate(){if(busy||preview)return;busy=true;PlayButton.IsEnabled=false;try{StatusText.Text="Checking launcher updates…";var updater=new LauncherUpdateService();var release=await updater.CheckAsync();if(release!=null){StatusText.Text="Updating launcher to "+release.Version+"…";var file=await updater.DownloadAsync(release);await LauncherUpdateService.StartReplacementAsync(file,release.ExecutableSha256);Application.Current.Shutdown();return;}StatusText.Text=$"Launcher {LauncherUpdateService.CurrentVersion} is current.";}catch(Exception ex){StatusText.Text="Launcher update unavailable: "+ex.Message;}finally{busy=false;PlayButton.IsEnabled=true;}}

    void Updates(){Heading("The forge","Cataclysm updates","Only the realm’s managed MPQ and addon packages are installed. Your other addons and settings stay in place.");
    ContentPanel.Children.Add(Text("CLIENT FOLDER",10,"#E8BC7E"));ContentPanel.Children.Add(Text(string.IsNullOrEmpty(settings.ClientFolder)?"No client selected":settings.ClientFolder,14));ContentPanel.Children.Add(Text($"Launcher {LauncherUpdateService.CurrentVersion} — checks for application updates on startup.",12));ContentPanel.Children.Add(Action("UPDATE LAUNCHER",()=>CheckLauncherUpdate()));
    var actions=new WrapPanel();actions.Children.Add(Action("CHOOSE CLIENT",ChooseFolder));actions.Children.Add(Action("GAME AUTO-LOGIN",GameLogin));actions.Children.Add(Action("VERIFY & UPDATE",()=>Run(()=>Update(false))));actions.Children.Add(Action("FULL REPAIR",()=>Run(()=>Update(true))));actions.Children.Add(Action("CANCEL DOWNLOAD",()=>transfer?.Cancel()));ContentPanel.Children.Add(actions);
    // The realm writer is synchronous, so it is wrapped in a completed task to fit Run and get its
    // busy lock and error reporting.
    ContentPanel.Children.Add(Action("SET REALM: RALDEZA.INFO:3725 (WTF ONLY)",()=>Run(()=>{var path=ClientGuard.ConfigureRealm(settings.ClientFolder);StatusText.Text="Realm configured: "+path;return Task.CompletedTask;})));
    ContentPanel.Children.Add(Text("Requires the supplied 4.3.4 / 15595 client for automatic sign-in. Configure Game Auto-login to reach character selection when you click Play.",12));}
    /// <summary>
    /// Ignored while another operation is running. The folder is saved only after Validate accepts
    /// it, so a rejected choice leaves the previous folder in place.
    /// </summary>
    void ChooseFolder(){if(busy)return;var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Choose your Cataclysm 4.3.4 client (Wow.exe and Data)"};if(dialog.ShowDialog(this)==true){try{ClientGuard.Validate(dialog.FolderName);settings.ClientFolder=dialog.FolderName;settings.Save();StatusText.Text="Cataclysm 15595 client selected.";Updates();}catch(Exception ex){StatusText.Text=ex.Message;}}}
    /// <summary>
    /// The order is: validate the folder, require the client to be closed, verify, install whatever
    /// failed, then verify again in full repair mode. Any file still listed raises an error. A
    /// clean run returns true; every failure is an exception, and cancellation arrives as
    /// OperationCanceledException.
    /// </summary>
    async Task<bool> Update(bool repair){ClientGuard.Validate(settings.ClientFolder);ClientGuard.RequireClosed(settings.ClientFolder);transfer?.Dispose();transfer=new();var results=await patches.VerifyAsync(settings.ClientFolder,new Progress<string>(value=>StatusText.Text=value),transfer.Token,repair);if(results.Count>0)await patches.InstallAsync(settings.ClientFolder,results,new Progress<(double Fraction,string Label)>(value=>{Progress.Value=value.Fraction;StatusText.Text=value.Label;}),transfer.Token);var remaining=await patches.VerifyAsync(settings.ClientFolder,null,transfer.Token,true);if(remaining.Count!=0)throw new IOException("Some managed files still need repair.");ClientGuard.EnsureRuneClock(settings.ClientFolder);Progress.Value=1;StatusText.Text="All Cataclysm patches and addons are verified. Ready to play.";return true;}
    /// <summary>
    /// Shared wrapper for button work. Calls made while busy or in preview are dropped, and errors
    /// become status text instead of escaping the async void method.
    /// </summary>
    async void Run(Func<Task> task)
    {
        if(busy||preview)return;busy=true;PlayButton.IsEnabled=false;
        try{
            await task();
        }
        catch(OperationCanceledException){StatusText.Text="Update cancelled. Existing verified files were retained.";}
        catch(Exception ex){StatusText.Text=ex.Message;}
        finally{busy=false;PlayButton.IsEnabled=true;}
    }
    /// <summary>
    /// The path is appended to the site base and opened with shell execute, which hands it to the
    /// default browser; preview mode skips it.
    /// </summary>
    void Open(string path){if(!preview)Process.Start(new ProcessStartInfo("https://www.raldeza.info"+path){UseShellExecute=true});}
    private void HomeClick(object s,RoutedEventArgs e)=>Home();private void NewsClick(object s,RoutedEventArgs e)=>Run(News);
    private void ShopClick(object s,RoutedEventArgs e)=>Run(Shop);private void AccountClick(object s,RoutedEventArgs e)=>Account();
    private void UpdatesClick(object s,RoutedEventArgs e)=>Updates();
    private void FolderClick(object s,RoutedEventArgs e)=>ChooseFolder();
    private void WebsiteClick(object s,RoutedEventArgs e)=>Open("/");
    private void PlayClick(object s,RoutedEventArgs e)=>Run(async()=>{if(string.IsNullOrEmpty(settings.ClientFolder))throw new IOException("Choose your Cataclysm client folder first.");
    // When auto-login is on but no credential is held, the form is shown first and the exception
    // then puts the reason in the status line.
    if(settings.AutoLoginEnabled && gameCredential==null){GameLogin();throw new IOException("Enter your game credentials to use automatic sign-in.");}
    // Patching completes before the realm is configured and the game starts, so launch never
    // proceeds on an unverified client.
    if(await Update(false)){ClientGuard.ConfigureRealm(settings.ClientFolder);
        // A fresh token source is made here as well, so CANCEL DOWNLOAD also stops an auto-login
        // in progress.
        if(settings.AutoLoginEnabled && gameCredential!=null){transfer?.Dispose();transfer=new CancellationTokenSource();
            var result=await autoLogin.LaunchAsync(settings.ClientFolder,gameCredential,null,new Progress<string>(value=>StatusText.Text=value),transfer.Token);
            StatusText.Text=result.Message;
        }else{Process.Start(new ProcessStartInfo(Path.Combine(settings.ClientFolder,"Wow.exe")){WorkingDirectory=settings.ClientFolder,UseShellExecute=true});StatusText.Text="Game opened. Automatic sign-in can be enabled in Account or Updates.";}}});
    /// <summary>
    /// Waits 250 ms and forces layout, then renders the whole window at 96 DPI using its actual
    /// size. It writes the JSON sidecar and then the PNG, and exits the application, so it is meant
    /// for a one-shot preview run.
    /// </summary>
    public async void RenderPreview(string output){await Task.Delay(250);UpdateLayout();var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(this);
        // Record the scroll host's range and the window size so visual tests
        // can check whether the content fits.
        File.WriteAllText(output+".json",JsonSerializer.Serialize(new{scrollable_height=ContentScroll.ScrollableHeight,content_fits=ContentScroll.ScrollableHeight<1,window_width=ActualWidth,window_height=ActualHeight}));var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using var file=File.Create(output);encoder.Save(file);Application.Current.Shutdown();}
    /// <summary>Character choice offered in the purchase selector.</summary>
    public sealed record Destination(int Guid,string Name);
}

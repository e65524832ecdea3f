/*
 * A modal WPF window lets the user create a new database file or pick an existing one, and returns
 * that choice to the caller as ConnectionParameters. Present shows the window. OK, or a
 * double-click on the recent list, runs SubmitAsync, which does all the file and network work and
 * closes the window by setting DialogResult only when it succeeds. For a new database, SubmitAsync
 * first locks the target path through a FileAccessor. It then fills the file by one of six routes:
 * a blank single-person database, a template initializer found by reflection, conversion from a
 * .gsc2/.gcb file, conversion from a SQL Server Compact .gsdb file with a password retry loop, or
 * pairing with a team cloud or team server. Slow work runs inside Task.Run, so control values are
 * copied into locals first, and UI changes made from inside those tasks go through Dispatcher.
 * After the window closes, Present opens the chosen or newly written path with
 * App.LoadDatabaseAsync and flags newly created databases with IsNew.
 */
using Microsoft.Win32;
using Allevik;
using Allevik.Client;
using Allevik.Client.Legacy;
using Allevik.Entities;
using Allevik.IO;
using Allevik.Platform;
using Allevik.Platform.IO;
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Allevik.Client.Windows
{
  /// <summary>
  /// Interaction logic for SelectDatabaseDialog.xaml
  /// </summary>
  public partial class SelectDatabaseDialog : Window
  {
    #region Constructors

    /// <summary>
    /// Only builds the controls declared in the markup; the default file path, the template list
    /// and the recent list are filled in later by Window_Loaded.
    /// </summary>
    public SelectDatabaseDialog()
      => InitializeComponent();

    #endregion

    #region Dependency Properties

    /// <summary>
    /// Defaults to false; Present sets it from its isFirstTime argument before the window is shown,
    /// and the dialog code itself only writes it.
    /// </summary>
    public static readonly DependencyProperty IsFirstTimeProperty = DependencyProperty.Register(nameof(IsFirstTime), typeof(bool), typeof(SelectDatabaseDialog), new PropertyMetadata(false));
    public bool IsFirstTime
    {
      get => (bool)GetValue(IsFirstTimeProperty);
      set => SetValue(IsFirstTimeProperty, value);
    }

    /// <summary>
    /// True when the main password box holds at least one character; SetPasswordProperties
    /// recomputes it on each change of either password box.
    /// </summary>
    public static readonly DependencyProperty IsPasswordEnteredProperty = DependencyProperty.Register(nameof(IsPasswordEntered), typeof(bool), typeof(SelectDatabaseDialog), new PropertyMetadata(false));
    public bool IsPasswordEntered
    {
      get => (bool)GetValue(IsPasswordEnteredProperty);
      set => SetValue(IsPasswordEnteredProperty, value);
    }

    /// <summary>
    /// True when the password and confirmation texts are identical. Two empty boxes count as
    /// matching, so after the first recompute it reads true even though its registered default is
    /// false.
    /// </summary>
    public static readonly DependencyProperty IsConfirmPasswordMatchingProperty = DependencyProperty.Register(nameof(IsConfirmPasswordMatching), typeof(bool), typeof(SelectDatabaseDialog), new PropertyMetadata(false));
    public bool IsConfirmPasswordMatching
    {
      get => (bool)GetValue(IsConfirmPasswordMatchingProperty);
      set => SetValue(IsConfirmPasswordMatchingProperty, value);
    }

    /// <summary>
    /// True when the team password box is non-empty; MultiUserPassword_PasswordChanged keeps it
    /// current through SetTeamPasswordProperty.
    /// </summary>
    public static readonly DependencyProperty IsTeamPasswordEnteredProperty = DependencyProperty.Register(nameof(IsTeamPasswordEntered), typeof(bool), typeof(SelectDatabaseDialog), new PropertyMetadata(false));
    public bool IsTeamPasswordEntered
    {
      get => (bool)GetValue(IsTeamPasswordEnteredProperty);
      set => SetValue(IsTeamPasswordEnteredProperty, value);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Set to true just before the multi-user pairing starts in SubmitAsync and back to false in
    /// that branch's finally block, so it is true only while a cloud or server pairing attempt is
    /// in progress.
    /// </summary>
    public bool IsNegotiatingWithTeam { get; private set; }

    #endregion

    #region Methods

    /// <summary>
    /// Recomputes both password flags together, because whether the two boxes match depends on each
    /// of them and either box can change.
    /// </summary>
    void SetPasswordProperties()
    {
      // Only the length of the secure copy is checked here; no character of the password is read
      // as plain text.
      IsPasswordEntered = password.SecurePassword.Length > 0;
      // Uses C# string equality, which is ordinal, so case and trailing spaces must match exactly;
      // for example "Pass" and "pass" count as different.
      IsConfirmPasswordMatching = password.Password == confirmPassword.Password;
    }

    /// <summary>
    /// Length-only check on the team password box, mirroring IsPasswordEntered for the separate
    /// multi-user password field.
    /// </summary>
    void SetTeamPasswordProperty()
      => IsTeamPasswordEntered = multiUserPassword.SecurePassword.Length > 0;

    #endregion

    #region Event Handlers

    /// <summary>
    /// Runs once the content has rendered, when the final window height and position are known.
    /// </summary>
    void Window_ContentRendered(object sender, EventArgs e)
    {
      // Caps the top edge at 20 device-independent units: a window placed at 300 moves up to 20,
      // while one at 10 stays where it is.
      if (Top > 20)
        Top = 20;
      // The app-wide position check runs after the cap, so it has the final say on where the
      // window ends up.
      App.SafeguardWindowPosition(this);
    }

    /// <summary>
    /// Any edit to the main password refreshes both the entered flag and the match flag.
    /// </summary>
    void Password_PasswordChanged(object sender, RoutedEventArgs e)
      => SetPasswordProperties();

    /// <summary>
    /// Editing the confirmation box can change only the match flag, but both flags are recomputed
    /// together.
    /// </summary>
    void ConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
      => SetPasswordProperties();

    /// <summary>
    /// This handler also recomputes the main password flags through SetPasswordProperties.
    /// </summary>
    void Grindstone3Password_PasswordChanged(object sender, RoutedEventArgs e)
      => SetPasswordProperties();

    /// <summary>
    /// Lets the user pick where the new database is written; the path text box is the source of
    /// truth, so typing there directly works too.
    /// </summary>
    void NewDatabasePath_Browse(object sender, RoutedEventArgs e)
    {
      // Starts from the current text box path in the Documents folder. The first filter lists both
      // database extensions, and the JSON/XML split later follows whatever extension the chosen
      // name ends with. OverwritePrompt asks before reusing an existing file.
      var saveDialog = new SaveFileDialog() { FileName = newDatabasePath.Text, Filter = "Grindstone Database|*.gsjdb;*.gsxdb|Grindstone Database (JSON)|*.gsjdb|Grindstone Database (XML)|*.gsxdb|All Files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal), OverwritePrompt = true, Title = "Create a New Database" };
      // ShowDialog returns a nullable bool, so the comparison with true treats both cancel (false)
      // and null as no change.
      if (saveDialog.ShowDialog() == true)
        newDatabasePath.Text = saveDialog.FileName;
    }

    /// <summary>
    /// Browses for a .gsc2 database or a .gcb backup to import; the chosen path feeds the
    /// DiliosConverter route in SubmitAsync.
    /// </summary>
    void ImportGrindstone2Path_Browse(object sender, RoutedEventArgs e)
    {
      // The initial folder comes from expanding %APPDATA% plus a fixed subfolder name; if that
      // folder does not exist, the file dialog uses its own default location.
      var openDialog = new OpenFileDialog() { FileName = importGrindstone2Path.Text, Filter = "Grindstone 2 Files|*.gsc2;*.gcb|Grindstone 2 Databases|*.gsc2|Grindstone 2 Backup Files|*.gcb|All Files|*.*", InitialDirectory = Environment.ExpandEnvironmentVariables(@"%APPDATA%\Grindstone 2"), Title = "Import from Grindstone 2" };
      if (openDialog.ShowDialog() == true)
        importGrindstone2Path.Text = openDialog.FileName;
    }

    /// <summary>
    /// Browses for a .gsdb file to import; the chosen path becomes the SQL Server Compact data
    /// source in the ArtemisConverter route.
    /// </summary>
    void ImportGrindstone3Path_Browse(object sender, RoutedEventArgs e)
    {
      var openDialog = new OpenFileDialog() { FileName = importGrindstone3Path.Text, Filter = "Grindstone 3 Databases|*.gsdb|All Files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal), Title = "Import from Grindstone 3" };
      if (openDialog.ShowDialog() == true)
        importGrindstone3Path.Text = openDialog.FileName;
    }

    /// <summary>
    /// Picks an existing database to open. Legacy extensions are offered here too, so the handler
    /// can spot them and steer the user toward an import instead of a direct open.
    /// </summary>
    void LoadDatabaseSpecifyPath_Browse(object sender, RoutedEventArgs e)
    {
      // The first filter includes the legacy extensions .gsc2, .gcb and .gsdb alongside the
      // current JSON and XML ones, so users who browse here can still see older files.
      var openDialog = new OpenFileDialog() { FileName = loadDatabaseSpecifyPath.Text, Filter = "Grindstone Database|*.gsjdb;*.gsxdb;*.gsc2;*.gcb;*.gsdb|Grindstone Database (JSON)|*.gsjdb|Grindstone Database (XML)|*.gsxdb|All Files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal), Title = "Open Database" };
      if (openDialog.ShowDialog() == true)
      {
        // FileInfo.Extension includes the leading dot, for example ".GCB", which is why the
        // comparison lists dotted extensions and ignores case.
        var fileInfo = new FileInfo(openDialog.FileName);
        // The question is asked only when the extension matches. For a .gsc2 file answered No, the
        // .gsdb test below also fails, so the path lands in the open-existing box as the user
        // asked.
        if (new string[] { ".gsc2", ".gcb" }.Contains(fileInfo.Extension, StringComparer.OrdinalIgnoreCase) &&
            MessageDialog.Present(this, $"If it is, you really should create a new Grindstone 4 database and then import the data from your Grindstone 2 file.\r\n\r\nWould you like me to do that?", "This Appears To Be a Grindstone 2 File...", MessageBoxImage.Question, MessageBoxResult.None, false) == MessageBoxResult.Yes)
        {
          // Switches the whole form to new database, single user, unencrypted, with the picked
          // file as the import source; the new file path itself is left at its current value.
          newDatabase.IsChecked = true; singleUser.IsChecked = true; encryptNo.IsChecked = true; initializeGrindstone2.IsChecked = true; importGrindstone2Path.Text = openDialog.FileName;
        }
        else if (new string[] { ".gsdb" }.Contains(fileInfo.Extension, StringComparer.OrdinalIgnoreCase) &&
                 MessageDialog.Present(this, $"If it is, you really should create a new Grindstone 4 database and then import the data from your Grindstone 3 database.\r\n\r\nWould you like me to do that?", "This Appears To Be a Grindstone 3 Database...", MessageBoxImage.Question, MessageBoxResult.None, false) == MessageBoxResult.Yes)
        {
          // Same redirection for a .gsdb file, choosing the .gsdb import route instead.
          newDatabase.IsChecked = true; singleUser.IsChecked = true; encryptNo.IsChecked = true; initializeGrindstone3.IsChecked = true; importGrindstone3Path.Text = openDialog.FileName;
        }
        else
          loadDatabaseSpecifyPath.Text = openDialog.FileName;
      }
    }

    /// <summary>
    /// Double-clicking a recent entry submits straight away, so the clicked item, which is the
    /// list's SelectedItem, is what Present later opens.
    /// </summary>
    async void LoadDatabaseRecentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      => await SubmitAsync();

    /// <summary>
    /// As async void event handlers, exceptions that escape SubmitAsync surface on the dispatcher
    /// rather than to any caller.
    /// </summary>
    async void OK(object sender, RoutedEventArgs e)
      => await SubmitAsync();

    /// <summary>
    /// Validates nothing itself. It reads the form, does the work for the chosen route, and either
    /// sets DialogResult to true (closing the window) or shows a message and leaves the window
    /// usable. Because it runs before the window closes, Present can rely on a new database file
    /// already existing on disk.
    /// </summary>
    async Task SubmitAsync()
    {
      // Disables the whole window, shows a wait cursor and raises the busy indicator. Error paths
      // that leave the dialog open put all three back; success paths close the window instead.
      IsEnabled = false;
      Cursor = Cursors.Wait;
      busyIndicator.IsBusy = true;
      // Only a path ending in .gsxdb, ignoring case, produces XML; "Team.GSXDB" gives XML, while
      // "Team.gsjdb" or even "Team.txt" gives JSON.
      var newDatabaseSerializationType = newDatabasePath.Text.EndsWith(".gsxdb", StringComparison.OrdinalIgnoreCase) ? SerializationType.XML : SerializationType.Json;
      // Read for every route, not just templates, so a template must be selected before any
      // submit; Window_Loaded selects index 0. Unboxing a null SelectedItem into the KeyValuePair
      // would throw.
      var initializationTemplateSelectedItemValue = ((KeyValuePair<string, MethodInfo>)initializationTemplate.SelectedItem).Value;
      // Index 0 (or -1 when nothing is selected) forces false, so the first template never gets
      // sample data. Any later index yields null, which defers to the checkbox: index 2 with the
      // checkbox ticked passes true.
      var canHaveSampleData = initializationTemplate.SelectedIndex <= 0 ? false : (bool?)null;
      // Captured now because the checkbox cannot be read from the thread-pool thread the template
      // runs on.
      var initializationExampleDataIsChecked = initializationExampleData.IsChecked == true;
      // The create branch does all file work here; the load branches below only close the window
      // and leave opening the file to Present.
      if (newDatabase.IsChecked == true)
      {
        // Declared outside the tasks so that each route and each cleanup step share the same
        // accessor and proxy; the team routes' finally blocks rely on clientProxy still being null
        // when creation never happened.
        FileAccessor fileAccessor = null;
        IClientProxy clientProxy = null;
        // Control values are copied into locals before Task.Run because WPF controls may only be
        // touched on their dispatcher thread.
        var encrypt = encryptYes.IsChecked == true;
        var newDatabasePathText = newDatabasePath.Text;
        // The SecureString is taken once here and passed to the FileAccessor, so the file is
        // encrypted with whatever the box held at submit time.
        var passwordSecurePassword = password.SecurePassword;
        try
        {
          // The accessor is built and locked off the UI thread. Any failure here stops the submit
          // before any core, converter or network work begins.
          await Task.Run(() =>
          {
            if (encrypt)
              fileAccessor = new FileAccessor(newDatabasePathText, passwordSecurePassword);
            else
              fileAccessor = new FileAccessor(newDatabasePathText, null);
            // The lock is held until one of the later routes disposes the accessor; each route is
            // responsible for that disposal.
            fileAccessor.AcquireLock();
          });
        }
        catch (Exception ex)
        {
          // The null check covers a constructor that threw before assigning fileAccessor;
          // otherwise the half-set-up accessor is released off the UI thread.
          await Task.Run(() => fileAccessor?.Dispose());
          // Unlike the conversion and pairing routes, a failure to create or lock the file is
          // always logged before it is shown.
          App.LogException(ex);
          MessageDialog.Present(this, ex.GetDetails(), "Cannot Create Database", MessageBoxImage.Hand, MessageBoxResult.None, false);
          IsEnabled = true;
          Cursor = Cursors.Arrow;
          busyIndicator.IsBusy = false;
          return;
        }
        // singleUser versus multiUser decides between local initialization and team pairing; both
        // use the already locked file.
        if (singleUser.IsChecked == true)
        {
          // Blank route: one person and nothing else, saved in the chosen format.
          if (initializeBlank.IsChecked == true)
          {
            await Task.Run(async () =>
            {
              // A fresh Core is started with hasBackingStore set to false, so the data lives in it
              // until FlatFile writes it to the locked file.
              var core = await (new Core(hasBackingStore: false)).StartFlowStackAsync().ConfigureAwait(false);
              var personId = Guid.NewGuid();
              // Exactly one Person named after the Windows user is created under a new Guid. The
              // false argument is passed unchanged to ApplyChangesAsync.
              await core.ApplyChangesAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [personId] = new Person(Environment.UserName) }), false).ConfigureAwait(false);
              // The same Guid becomes the proxy's PersonId, tying the proxy to the person just
              // created; UserMode.Single matches the radio choice.
              var clientProxyConfiguration = App.CreateClientProxyConfiguration();
              clientProxyConfiguration.PersonId = personId;
              clientProxyConfiguration.UserMode = UserMode.Single;
              // The proxy wraps the local core. It is assigned to the shared variable, but this
              // route disconnects it itself instead of relying on a finally block.
              clientProxy = await ClientProxy.CreateAsync(core, clientProxyConfiguration).ConfigureAwait(false);
              // The format follows the extension rule computed at the start: XML only for .gsxdb
              // names.
              if (newDatabaseSerializationType == SerializationType.XML)
                await FlatFile.SaveAsXmlAsync(fileAccessor, clientProxy).ConfigureAwait(false);
              else
                await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy).ConfigureAwait(false);
              // The proxy is disconnected once the file has been written, and the file released.
              await clientProxy.DisconnectAsync().ConfigureAwait(false);
              // The file is released inside the task, after the proxy has disconnected and before
              // the window closes; Present then reopens the same path.
              fileAccessor.Dispose();
            });
            // The busy state is reset even though the window is about to close, because setting
            // DialogResult is the last step.
            IsEnabled = true;
            Cursor = Cursors.Arrow;
            busyIndicator.IsBusy = false;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true in Present.
            DialogResult = true;
          }
          else if (initializeTemplate.IsChecked == true)
          {
            // Template route: the same core, person and proxy setup as the blank route, with the
            // selected initializer run before saving.
            await Task.Run(async () =>
            {
              var core = await (new Core(hasBackingStore: false)).StartFlowStackAsync().ConfigureAwait(false);
              var personId = Guid.NewGuid();
              await core.ApplyChangesAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [personId] = new Person(Environment.UserName) }), false).ConfigureAwait(false);
              var clientProxyConfiguration = App.CreateClientProxyConfiguration();
              clientProxyConfiguration.PersonId = personId;
              clientProxyConfiguration.UserMode = UserMode.Single;
              clientProxy = await ClientProxy.CreateAsync(core, clientProxyConfiguration).ConfigureAwait(false);
              // The selected MethodInfo is invoked as a static method (null target) with the proxy
              // and a bool, and its return value is awaited as a Task. A method with a different
              // signature or return type makes Invoke or the cast throw. Worked example: index 0
              // passes false; index 3 with the checkbox ticked passes true.
              await ((Task)initializationTemplateSelectedItemValue.Invoke(null, new object[] { clientProxy, canHaveSampleData ?? initializationExampleDataIsChecked })).ConfigureAwait(false);
              if (newDatabaseSerializationType == SerializationType.XML)
                await FlatFile.SaveAsXmlAsync(fileAccessor, clientProxy).ConfigureAwait(false);
              else
                await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy).ConfigureAwait(false);
              await clientProxy.DisconnectAsync().ConfigureAwait(false);
              // Disposed inside the task just like the blank route, after the proxy disconnects.
              fileAccessor.Dispose();
            });
            IsEnabled = true;
            Cursor = Cursors.Arrow;
            busyIndicator.IsBusy = false;
            DialogResult = true;
          }
          else if (initializeGrindstone2.IsChecked == true)
          {
            // The import path is read on the UI thread before the background task starts.
            var gs2Path = importGrindstone2Path.Text;
            try
            {
              await Task.Run(async () =>
              {
                // DiliosConverter reads the legacy file and writes into the locked accessor in the
                // chosen format, naming the imported person after the Windows user.
                await DiliosConverter.ConvertDatabaseAsync(gs2Path, Environment.UserName, fileAccessor, newDatabaseSerializationType).ConfigureAwait(false);
                // DialogResult must be set on the UI thread, hence the dispatcher hop. Awaiting it
                // means the window is already closing by the time the task ends.
                await Dispatcher.InvokeAsync(() => { DialogResult = true; return true; });
              });
            }
            catch (FunctionalException ex)
            {
              // FunctionalException carries its own title and text and is shown as-is without
              // logging; anything else is logged and shown with full details.
              MessageDialog.Present(this, ex.Message, ex.Title, MessageBoxImage.Hand, MessageBoxResult.None, false);
            }
            catch (Exception ex)
            {
              App.LogException(ex);
              MessageDialog.Present(this, ex.GetDetails(), "Cannot Import Grindstone 2 Database", MessageBoxImage.Hand, MessageBoxResult.None, false);
            }
            // Runs after success and failure alike, so the lock is released in every case this
            // route handles; on success the window is already closing.
            await Task.Run(() => fileAccessor.Dispose());
            IsEnabled = true;
            Cursor = Cursors.Arrow;
            busyIndicator.IsBusy = false;
          }
          else if (initializeGrindstone3.IsChecked == true)
          {
            // Declared outside the retry loop so that the password and the retry flag survive
            // between attempts.
            var gs3Path = importGrindstone3Path.Text;
            // Null on the first attempt, which opens the file with no password; it is filled in
            // only after the engine reports a password-related error.
            string gs3Pass = null;
            // Tells the password prompt whether this is a repeat request: false for the first
            // prompt and true for every later one, after a wrong password.
            bool gs3PassTryingAgain = false;
            await Task.Run(async () =>
            {
              // Each pass tries one open-and-convert. Passes end by returning on success,
              // returning after showing an error or a cancelled prompt, or continuing after a new
              // password is entered.
              while (true)
              {
                try
                {
                  // Builds a SQL Server Compact connection string from the .gsdb path.
                  // PersistSecurityInfo keeps the password part available on the connection after
                  // it opens.
                  var connectionStringBuilder = new SqlCeConnectionStringBuilder { DataSource = gs3Path, PersistSecurityInfo = true };
                  // The password is added only on retries, after the user has supplied one.
                  if (gs3Pass != null)
                    connectionStringBuilder.Password = gs3Pass;
                  // DatabaseConnection wraps the SqlCeConnection; the connection is opened only
                  // when the converter uses it, so open errors show up as SqlCeException from the
                  // converter call.
                  var databaseConnection = new DatabaseConnection(new SqlCeConnection(connectionStringBuilder.ConnectionString));
                  try
                  {
                    // ArtemisConverter copies the .gsdb data into the locked file in the chosen
                    // format, naming the imported person after the Windows user.
                    await ArtemisConverter.ConvertDatabaseAsync(databaseConnection, Environment.UserName, fileAccessor, newDatabaseSerializationType).ConfigureAwait(false);
                  }
                  finally
                  {
                    // The finally block closes the legacy connection before any catch below runs,
                    // so a retry with a new password starts from a closed connection.
                    databaseConnection?.Dispose();
                  }
                  // On success the target is released before the window closes, since Present then
                  // opens the same path.
                  fileAccessor.Dispose();
                  // Awaited dispatcher call, because DialogResult cannot be set from the
                  // thread-pool thread.
                  await Dispatcher.InvokeAsync(() => { DialogResult = true; return true; });
                  return;
                }
                catch (SqlCeException ex)
                {
                  // Starts with the engine's own message; only the codes listed below replace it,
                  // so any other code shows the raw message.
                  var message = ex.Message;
                  // NativeError is cast to the local enum. Path, permission, resource,
                  // wrong-options, format and damage codes get plain sentences; the four password
                  // codes prompt and retry; encryption without OS support gets its own text.
                  switch ((SqlCeNativeError)ex.NativeError)
                  {
                    case SqlCeNativeError.SSCE_M_INVALIDPATH:
                    case SqlCeNativeError.SSCE_M_INVALIDFILENAME:
                    case SqlCeNativeError.SSCE_M_FILENOTFOUND:
                    case SqlCeNativeError.SSCE_M_DISKNOTREADY:
                      // Invalid path, invalid file name, file not found and disk not ready all
                      // mean the same thing to the user: the file could not be found.
                      message = $"I couldn't find the Grindstone 3 database.";
                      break;
                    case SqlCeNativeError.SSCE_M_FILELOCKVIOLATION:
                    case SqlCeNativeError.SSCE_M_FILESHAREVIOLATION:
                    case SqlCeNativeError.SSCE_M_FILEACCESSDENIED:
                      // Lock, sharing and access-denied codes map to a permission message.
                      message = $"I couldn't get permission to open the Grindstone 3 database.";
                      break;
                    case SqlCeNativeError.SSCE_M_DISKFULL:
                    case SqlCeNativeError.SSCE_M_TEMPDISKFULL:
                    case SqlCeNativeError.SSCE_M_TOOMANYOPENFILES:
                    case SqlCeNativeError.SSCE_M_NOMOREFILEHANDLES:
                    case SqlCeNativeError.SSCE_M_DISKIO:
                    case SqlCeNativeError.SSCE_M_QP_NOMEMORY:
                    case SqlCeNativeError.SSCE_M_INVALIDRSCBID:
                    case SqlCeNativeError.SSCE_M_CLIENTAGENT_NOMEMORY:
                      // Disk, handle and memory exhaustion codes share one resource message.
                      message = $"The computer ran out of resources when I tried to open the Grindstone 3 database.";
                      break;
                    case SqlCeNativeError.SSCE_M_INVALIDBUFFERSIZE:
                    case SqlCeNativeError.SSCE_M_INVALIDTEMPPATH:
                    case SqlCeNativeError.SSCE_M_INVALIDURLSYNTAX:
                    case SqlCeNativeError.SSCE_M_INVALIDPUBLISHERSECURITYMODE:
                    case SqlCeNativeError.SSCE_M_INVALIDDISTRIBUTORSECURITYMODE:
                    case SqlCeNativeError.SSCE_M_INVALIDQUERYTIMEOUTVALUE:
                    case SqlCeNativeError.SSCE_M_INVALIDLOGINTIMEOUTVALUE:
                    case SqlCeNativeError.SSCE_M_INVALIDDISTRIBUTORNETWORK:
                    case SqlCeNativeError.SSCE_M_INVALIDEXCHANGETYPE:
                    case SqlCeNativeError.SSCE_M_INVALIDVALIDATIONTYPE:
                    case SqlCeNativeError.SSCE_M_INVALIDCONNECTIONSTRING:
                    case SqlCeNativeError.SSCE_M_INVALIDCODEPAGE:
                    case SqlCeNativeError.SSCE_M_INVALIDCLIENTPORT:
                      // Codes about bad connection or engine options mean the code opened the file
                      // incorrectly rather than that the file is bad.
                      message = $"I tried to open the Grindstone 3 database in the wrong way.";
                      break;
                    case SqlCeNativeError.SSCE_M_INVALIDDATABASE:
                    case SqlCeNativeError.SSCE_M_OBSOLETEDATABASEFORMAT:
                      // An invalid database or an outdated file format both mean the file is not
                      // in a format the engine can read.
                      message = $"The Grindstone 3 database is in the wrong format.";
                      break;
                    case SqlCeNativeError.SSCE_M_DATABASECORRUPTED:
                      message = $"The Grindstone 3 database has been damaged.";
                      break;
                    case SqlCeNativeError.SSCE_M_INVALIDPASSWORD:
                    case SqlCeNativeError.SSCE_M_ENCRYPTEDDBMUSTHAVEPWD:
                    case SqlCeNativeError.SSCE_WRN_DATABASEENCRYPTED:
                    case SqlCeNativeError.SSCE_M_QP_ENCRYPTION_NO_DBPASSWORD:
                      // The prompt runs on the UI thread and its result is stored before the await
                      // returns. The first prompt passes false, and every later one passes true
                      // because the flag is set right after each prompt.
                      await Dispatcher.InvokeAsync(() => { gs3Pass = PasswordDialog.PresentInsecure(this, gs3PassTryingAgain, "Grindstone 3"); gs3PassTryingAgain = true; });
                      // A null result means the user cancelled: the target lock is released, the
                      // UI is restored and the import ends without a message.
                      if (gs3Pass is null)
                      {
                        fileAccessor.Dispose();
                        Dispatcher.Invoke(() =>
                        {
                          IsEnabled = true;
                          Cursor = Cursors.Arrow;
                          busyIndicator.IsBusy = false;
                        });
                        return;
                      }
                      // Restarts the loop with the new password. A wrong password raises a
                      // password code again and leads to another prompt, so this repeats until it
                      // succeeds, fails differently, or the user cancels.
                      continue;
                    case SqlCeNativeError.SSCE_M_NOOSENCRYPTIONSUPPORT:
                      message = $"I can't open the Grindstone 3 database because it is encrypted and this operating system doesn't support encryption.";
                      break;
                  }
                  // Every non-password SQL Server Compact error ends the route: the lock is
                  // released first, then the message is shown.
                  fileAccessor.Dispose();
                  // Invoke blocks this background thread until the message box is dismissed and
                  // the UI state is restored.
                  Dispatcher.Invoke(() => { MessageDialog.Present(this, message, "Cannot Import Grindstone 3 Database", MessageBoxImage.Hand, MessageBoxResult.None, false); IsEnabled = true; Cursor = Cursors.Arrow; busyIndicator.IsBusy = false; });
                  return;
                }
                catch (FunctionalException ex)
                {
                  // Functional errors are shown with their own title and are not logged, matching
                  // the .gsc2 import route.
                  fileAccessor.Dispose();
                  Dispatcher.Invoke(() =>
                  {
                    MessageDialog.Present(this, ex.Message, ex.Title, MessageBoxImage.Hand, MessageBoxResult.None, false);
                    IsEnabled = true;
                    Cursor = Cursors.Arrow;
                    busyIndicator.IsBusy = false;
                  });
                  return;
                }
                catch (Exception ex)
                {
                  // Unexpected errors are logged before the details are shown; the target lock is
                  // released in every catch branch before the UI is touched.
                  fileAccessor.Dispose();
                  App.LogException(ex);
                  Dispatcher.Invoke(() =>
                  {
                    MessageDialog.Present(this, ex.GetDetails(), "Cannot Import Grindstone 3 Database", MessageBoxImage.Hand, MessageBoxResult.None, false);
                    IsEnabled = true;
                    Cursor = Cursors.Arrow;
                    busyIndicator.IsBusy = false;
                  });
                  return;
                }
              }
            });
          }
          else
            throw new NotSupportedException("Unknown database initialization method");
        }
        else if (multiUser.IsChecked == true)
        {
          // The team fields are copied to locals because the cloud and server tasks both run off
          // the UI thread.
          var personLogin = multiUserPersonLogin.Text;
          var teamPassword = multiUserPassword.SecurePassword;
          var name = multiUserName.Text;
          // Raised before the try so that the finally below always lowers it, including when the
          // platform choice is unknown and NotSupportedException is thrown.
          IsNegotiatingWithTeam = true;
          try
          {
            // The cloud and server branches differ only in how the URL is built and which pairing
            // call is made; setup, error mapping and cleanup are the same.
            if (multiUserCloud.IsChecked == true)
            {
              var accountLogin = multiUserCloudTeamLogin.Text;
              // Shared with the task: both stay null on success, and any handled failure sets
              // both.
              string errorTitle = null, errorText = null;
              await Task.Run(async () =>
              {
                // Kept outside the try so the finally can disconnect it; it stays null if
                // ConnectAsync itself fails.
                TeamAgentTransactor teamAgent = null;
                try
                {
                  // A separate local Core is started only to carry the team connection.
                  var core = await (new Core(hasBackingStore: false)).StartFlowStackAsync().ConfigureAwait(false);
                  teamAgent = await core.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters() { Url = (string.IsNullOrWhiteSpace(App.Configuration.TeamCustomCloudUrl) ? App.TeamCloudUrl : App.Configuration.TeamCustomCloudUrl.Trim()) }, App.TeamTransportType)).ConfigureAwait(false);
                  // Cloud pairing takes the account login plus the person's login, the team
                  // password converted to a plain string, and the client name, which defaults to
                  // the machine name.
                  var pairedResult = await teamAgent.PairWithCloudAsync(accountLogin, personLogin, teamPassword.ConvertToUnsecureString(), name, ClientType.Solo).ConfigureAwait(false);
                  var clientProxyConfiguration = App.CreateClientProxyConfiguration();
                  // The server-assigned PersonId from the pairing result is used, not a new local
                  // Guid as in the single-user routes.
                  clientProxyConfiguration.PersonId = pairedResult.PersonId;
                  clientProxyConfiguration.UserMode = UserMode.Multiple;
                  clientProxy = await ClientProxy.CreateAsync(teamAgent, clientProxyConfiguration).ConfigureAwait(false);
                  // The team initializer runs against the proxy before the result is written to
                  // the locked file.
                  await DatabaseInitializers.TeamAsync(clientProxy).ConfigureAwait(false);
                  // The save happens inside the try, so a save failure is mapped like any pairing
                  // error and the finally still cleans up.
                  if (newDatabaseSerializationType == SerializationType.XML)
                    await FlatFile.SaveAsXmlAsync(fileAccessor, clientProxy).ConfigureAwait(false);
                  else
                    await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy).ConfigureAwait(false);
                }
                catch (TeamConnectionFailedException)
                {
                  // Connection failures get a fixed message and are not logged.
                  errorTitle = "Grindstone Sync Connection Failed";
                  errorText = "Might want to check your connection to the network. If this issue persists, please talk to your team's administrator or contact Valdeno Support.";
                }
                catch (ClientErrorException exc1)
                {
                  // Each listed ClientError sets both strings and returns from the lambda, and the
                  // finally block still runs. Only unlisted values reach the default case, which
                  // logs and shows the full details.
                  switch (exc1.ClientError)
                  {
                    case ClientError.Negotiation:
                      errorTitle = "Grindstone Sync Negotiation Failed";
                      errorText = $"Hmmm. This won't work and I think you know why. Nice try.";
                      return;
                    case ClientError.NotAuthenticated:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"Please provide all of the login details and try again.";
                      return;
                    case ClientError.Credentials:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"Please double-check your login details. They appear to be incorrect.";
                      return;
                    case ClientError.PasswordMissing:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"It appears that your password was either never set or needs to be reset. Could you please contact one of your team's administrators to sort this out?";
                      return;
                    case ClientError.Unauthorized:
                      errorTitle = "Grindstone Sync Access Denied";
                      errorText = $"This is a tad bit embarrassing, but it seems your personal access to Grindstone Sync has been disabled. Perhaps try contacting one of your administrators?";
                      return;
                    case ClientError.Onbreak:
                    // Onbreak and Unavailable share one "try again later" message.
                    case ClientError.Unavailable:
                      errorTitle = "Grindstone Sync Unavailable";
                      errorText = $"Grindstone Sync is currently unavailable. Please try again later.";
                      return;
                    case ClientError.AccountExceededOrUnpaid:
                      errorTitle = "Grindstone Sync Access Denied";
                      errorText = $"This is a tad bit embarrassing, but it seems your access has been disabled. Perhaps try contacting Valdeno Support?";
                      return;
                    case ClientError.TeamCommunicationError:
                      errorTitle = "Grindstone Sync Unavailable";
                      errorText = $"Grindstone Sync is currently unavailable. Please try again soon.";
                      return;
                    default:
                      App.LogException(exc1);
                      errorTitle = "Grindstone Sync Pairing Process Failed";
                      errorText = exc1.GetDetails();
                      return;
                  }
                }
                catch (Exception exc1)
                {
                  // Handles a wrapper exception whose direct InnerException is a connection
                  // failure or a client error. Only one level is checked, so deeper nesting falls
                  // through to the generic logged branch.
                  if (exc1.InnerException is TeamConnectionFailedException)
                  {
                    errorTitle = "Grindstone Sync Connection Failed";
                    errorText = "Might want to check your connection to the network. If this issue persists, please talk to your team's administrator or Valdeno Support.";
                    return;
                  }
                  // Mirrors the direct ClientErrorException mapping case by case, so both paths
                  // give the user the same text.
                  if (exc1.InnerException is ClientErrorException exc)
                  {
                    switch (exc.ClientError)
                    {
                      case ClientError.Negotiation:
                        errorTitle = "Grindstone Sync Negotiation Failed";
                        errorText = $"Hmmm. This won't work and I think you know why. Nice try.";
                        return;
                      case ClientError.NotAuthenticated:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"Please provide all of the login details and try again.";
                        return;
                      case ClientError.Credentials:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"Please double-check your login details. They appear to be incorrect.";
                        return;
                      case ClientError.PasswordMissing:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"It appears that your password was either never set or needs to be reset. Could you please contact one of your team's administrators to sort this out?";
                        return;
                      case ClientError.Unauthorized:
                        errorTitle = "Grindstone Sync Access Denied";
                        errorText = $"This is a tad bit embarrassing, but it seems your personal access to Grindstone Sync has been disabled. Perhaps try contacting one of your administrators?";
                        return;
                      case ClientError.Onbreak:
                      case ClientError.Unavailable:
                        errorTitle = "Grindstone Sync Unavailable";
                        errorText = $"Grindstone Sync is currently unavailable. Please try again later.";
                        return;
                      case ClientError.AccountExceededOrUnpaid:
                        errorTitle = "Grindstone Sync Access Denied";
                        errorText = $"This is a tad bit embarrassing, but it seems your access has been disabled. Perhaps try contacting Valdeno Support?";
                        return;
                      case ClientError.TeamCommunicationError:
                        errorTitle = "Grindstone Sync Unavailable";
                        errorText = $"Grindstone Sync is currently unavailable. Please try again soon.";
                        return;
                      default:
                        App.LogException(exc1);
                        errorTitle = "Grindstone Sync Pairing Process Failed";
                        errorText = exc1.GetDetails();
                        return;
                    }
                  }
                  // Anything not matched above is logged and shown with full details under a
                  // generic pairing title.
                  App.LogException(exc1);
                  errorTitle = "Grindstone Sync Pairing Process Failed";
                  errorText = exc1.GetDetails();
                }
                finally
                {
                  // Cleanup runs on success and failure alike. The proxy disconnects first
                  // (clientProxy is still null if creation never happened), then the file lock is
                  // released, then the team connection is dropped.
                  await (clientProxy?.DisconnectAsync() ?? Task.CompletedTask);
                  fileAccessor?.Dispose();
                  // The null-coalescing form awaits a completed task when there is no agent, so
                  // the finally never awaits null.
                  await (teamAgent?.DisconnectFromTeamAsync() ?? Task.CompletedTask);
                }
              });
              // The busy state is restored on the UI thread once the task finishes, before either
              // closing or showing the error.
              IsEnabled = true;
              Cursor = Cursors.Arrow;
              busyIndicator.IsBusy = false;
              // Success is detected only by both strings still being null; any handled failure
              // sets both, so the window stays open with the message shown.
              if (errorTitle is null && errorText is null)
                DialogResult = true;
              else
                MessageDialog.Present(this, errorText, errorTitle, MessageBoxImage.Hand, MessageBoxResult.None, false);
            }
            else if (multiUserServer.IsChecked == true)
            {
              var url = $"http{(multiUserServerSsl.IsChecked == true ? "s" : string.Empty)}://{multiUserServerHost.Text}:{multiUserServerPort.Text}";
              // Same shared-result pattern as the cloud branch.
              string errorTitle = null, errorText = null;
              await Task.Run(async () =>
              {
                TeamAgentTransactor teamAgent = null;
                try
                {
                  var core = await (new Core(hasBackingStore: false)).StartFlowStackAsync().ConfigureAwait(false);
                  // Connects to the team server at the built URL with the app's transport type
                  // instead of the cloud URL.
                  teamAgent = await core.ConnectAsync(new TeamAgentTransactor(new TeamAgentTransactorParameters() { Url = url }, App.TeamTransportType)).ConfigureAwait(false);
                  // Server pairing has no account login; apart from that, the arguments match the
                  // cloud call.
                  var pairedResult = await teamAgent.PairWithServerAsync(personLogin, teamPassword.ConvertToUnsecureString(), name, ClientType.Solo).ConfigureAwait(false);
                  var clientProxyConfiguration = App.CreateClientProxyConfiguration();
                  clientProxyConfiguration.PersonId = pairedResult.PersonId;
                  clientProxyConfiguration.UserMode = UserMode.Multiple;
                  clientProxy = await ClientProxy.CreateAsync(teamAgent, clientProxyConfiguration).ConfigureAwait(false);
                  await DatabaseInitializers.TeamAsync(clientProxy).ConfigureAwait(false);
                  if (newDatabaseSerializationType == SerializationType.XML)
                    await FlatFile.SaveAsXmlAsync(fileAccessor, clientProxy).ConfigureAwait(false);
                  else
                    await FlatFile.SaveAsJsonAsync(fileAccessor, clientProxy).ConfigureAwait(false);
                }
                catch (TeamConnectionFailedException)
                {
                  errorTitle = "Grindstone Sync Connection Failed";
                  errorText = "Might want to check your connection to the network. If this issue persists, please talk to your team's administrator or Valdeno Support.";
                }
                catch (ClientErrorException exc1)
                {
                  switch (exc1.ClientError)
                  {
                    case ClientError.Negotiation:
                      errorTitle = "Grindstone Sync Negotiation Failed";
                      errorText = $"Hmmm. This won't work and I think you know why. Nice try.";
                      return;
                    case ClientError.NotAuthenticated:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"Please provide all of the login details and try again.";
                      return;
                    case ClientError.Credentials:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"Please double-check your login details. They appear to be incorrect.";
                      return;
                    case ClientError.PasswordMissing:
                      errorTitle = "Grindstone Sync Authentication Failed";
                      errorText = $"It appears that your password was either never set or needs to be reset. Could you please contact one of your team's administrators to sort this out?";
                      return;
                    case ClientError.Unauthorized:
                      errorTitle = "Grindstone Sync Access Denied";
                      errorText = $"This is a tad bit embarrassing, but it seems your personal access to Grindstone Sync has been disabled. Perhaps try contacting one of your administrators?";
                      return;
                    case ClientError.Onbreak:
                    case ClientError.Unavailable:
                      errorTitle = "Grindstone Sync Unavailable";
                      errorText = $"Grindstone Sync is currently unavailable. Please try again later.";
                      return;
                    case ClientError.AccountExceededOrUnpaid:
                      errorTitle = "Grindstone Sync Access Denied";
                      errorText = $"This is a tad bit embarrassing, but it seems your access has been disabled. Perhaps try contacting Valdeno Support?";
                      return;
                    case ClientError.TeamCommunicationError:
                      errorTitle = "Grindstone Sync Unavailable";
                      errorText = $"Grindstone Sync is currently unavailable. Please try again soon.";
                      return;
                    default:
                      App.LogException(exc1);
                      errorTitle = "Grindstone Sync Pairing Process Failed";
                      errorText = exc1.GetDetails();
                      return;
                  }
                }
                catch (Exception exc1)
                {
                  // Same one-level wrapper check as the cloud branch, with the same messages.
                  if (exc1.InnerException is TeamConnectionFailedException)
                  {
                    errorTitle = "Grindstone Sync Connection Failed";
                    errorText = $"Might want to check your connection to the network. If this issue persists, please talk to your team's administrator or Valdeno Support.";
                    return;
                  }
                  if (exc1.InnerException is ClientErrorException exc)
                  {
                    switch (exc.ClientError)
                    {
                      case ClientError.Negotiation:
                        errorTitle = "Grindstone Sync Negotiation Failed";
                        errorText = $"Hmmm. This won't work and I think you know why. Nice try.";
                        return;
                      case ClientError.NotAuthenticated:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"Please provide all of the login details and try again.";
                        return;
                      case ClientError.Credentials:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"Please double-check your login details. They appear to be incorrect.";
                        return;
                      case ClientError.PasswordMissing:
                        errorTitle = "Grindstone Sync Authentication Failed";
                        errorText = $"It appears that your password was either never set or needs to be reset. Could you please contact one of your team's administrators to sort this out?";
                        return;
                      case ClientError.Unauthorized:
                        errorTitle = "Grindstone Sync Access Denied";
                        errorText = $"This is a tad bit embarrassing, but it seems your personal access to Grindstone Sync has been disabled. Perhaps try contacting one of your administrators?";
                        return;
                      case ClientError.Onbreak:
                      case ClientError.Unavailable:
                        errorTitle = "Grindstone Sync Unavailable";
                        errorText = $"Grindstone Sync is currently unavailable. Please try again later.";
                        return;
                      case ClientError.AccountExceededOrUnpaid:
                        errorTitle = "Grindstone Sync Access Denied";
                        errorText = $"This is a tad bit embarrassing, but it seems your access has been disabled. Perhaps try contacting Valdeno Support?";
                        return;
                      case ClientError.TeamCommunicationError:
                        errorTitle = "Grindstone Sync Unavailable";
                        errorText = $"Grindstone Sync is currently unavailable. Please try again soon.";
                        return;
                      default:
                        App.LogException(exc1);
                        errorTitle = "Grindstone Sync Pairing Process Failed";
                        errorText = exc1.GetDetails();
                        return;
                    }
                  }
                  App.LogException(exc1);
                  errorTitle = "Grindstone Sync Pairing Process Failed";
                  errorText = exc1.GetDetails();
                }
                finally
                {
                  // Same cleanup order as the cloud branch: proxy, then file lock, then team
                  // connection.
                  await (clientProxy?.DisconnectAsync() ?? Task.CompletedTask);
                  fileAccessor?.Dispose();
                  await (teamAgent?.DisconnectFromTeamAsync() ?? Task.CompletedTask);
                }
              });
              IsEnabled = true;
              Cursor = Cursors.Arrow;
              busyIndicator.IsBusy = false;
              // Same success test as the cloud branch: both strings null means the task completed
              // without a handled failure.
              if (errorTitle is null && errorText is null)
                DialogResult = true;
              else
                MessageDialog.Present(this, errorText, errorTitle, MessageBoxImage.Hand, MessageBoxResult.None, false);
            }
            else
              throw new NotSupportedException("Unknown multi user platform");
          }
          catch (ClientErrorException ex)
          {
            // The fallback text quotes the error name for any value not listed below. Unavailable
            // is one of those here, so it produces this message with "Unavailable" in quotes.
            var message = $"I couldn't connect to Grindstone Sync for reasons I can't quite explain. The only help I have to offer is what the server said, which was, \"{ex.ClientError}\". I wish I could be of more help.";
            // This outer mapping has its own wording and title, separate from the mappings inside
            // the tasks, and it runs only for a ClientErrorException that leaves the platform
            // branches.
            switch (ex.ClientError)
            {
              case ClientError.Negotiation:
                message = "Grindstone Sync seems to be confused about its own configuration. Maybe you should contact Valdeno Support?";
                break;
              case ClientError.NotAuthenticated:
                message = "All of the logins and passwords I've asked for are required.";
                break;
              case ClientError.Credentials:
                message = "Grindstone Sync was unable to verify your access with the information you provided. Please double-check that you entered your logins and passwords correctly. If that doesn't work, contact Valdeno Support (or pull your team's admin aside) and see if you can get them to verify your access is enabled. And maybe reset your password just in case.";
                break;
              case ClientError.PasswordMissing:
                message = "Okay, so it appears Grindstone Sync knows who you are, but the person that setup your access didn't finish the process by setting your first password. So, maybe go publicly berate that person and try this again afterward?";
                break;
              case ClientError.Unauthorized:
                message = "Umm, this is a little embarrassing, but Grindstone Sync said you specifically have been expressly denied access. Maybe talk to your team's admin about this?";
                break;
              case ClientError.Onbreak:
                message = "Grindstone Sync said not to bother it right now since it is on break. Maybe try again later?";
                break;
              case ClientError.AccountExceededOrUnpaid:
                message = "Umm, this is a little embarrassing, but Grindstone Sync said your subscription has been revoked. Maybe talk to your team's admin about this or contact Valdeno Support?";
                break;
              case ClientError.TeamCommunicationError:
                message = "Grindstone Sync seems to be a bit busy or generally confused. Maybe try again soon?";
                break;
            }
            // The UI is restored before the message box so the dialog is usable again once the
            // message is dismissed.
            IsEnabled = true;
            Cursor = Cursors.Arrow;
            busyIndicator.IsBusy = false;
            MessageDialog.Present(this, message, "Darn, the Pairing Process Failed!", MessageBoxImage.Hand, MessageBoxResult.None, false);
          }
          finally
          {
            // Lowers the negotiation flag on every exit from the multi-user branch, including
            // thrown exceptions.
            IsNegotiatingWithTeam = false;
          }
        }
        else
          throw new NotSupportedException("Unknown user mode");
      }
      else if (loadDatabaseRecent.IsChecked == true || loadDatabaseSpecify.IsChecked == true)
      {
        // Loading needs no work here: the window simply closes, and Present reads the recent
        // selection or the typed path and opens it.
        IsEnabled = true;
        Cursor = Cursors.Arrow;
        busyIndicator.IsBusy = false;
        DialogResult = true;
      }
      else
        throw new NotSupportedException("Unknown database access method");
    }

    /// <summary>
    /// Entry point for callers. It shows the window modally, then opens the resulting database. The
    /// result is null when the user cancels, and may also be null when App.LoadDatabaseAsync
    /// returns null.
    /// </summary>
    public static async Task<ConnectionParameters> Present(bool isFirstTime = false)
    {
      // IsFirstTime is set before ShowDialog so it is already in place when the window loads.
      var dialog = new SelectDatabaseDialog() { IsFirstTime = isFirstTime };
      if (dialog.ShowDialog() == true)
      {
        // The dialog's controls can still be read after ShowDialog returns, so the path, password
        // and selections are taken straight from them.
        if (dialog.newDatabase.IsChecked == true)
        {
          ConnectionParameters connectionParameters;
          // An encrypted new database is reopened with the same SecurePassword box that was used
          // to create it in SubmitAsync.
          if (dialog.encryptYes.IsChecked == true)
            connectionParameters = await App.LoadDatabaseAsync(dialog.newDatabasePath.Text, dialog.password.SecurePassword, true);
          else
            connectionParameters = await App.LoadDatabaseAsync(dialog.newDatabasePath.Text, null, true);
          // IsNew is set only on a non-null result; for existing databases it is left as
          // LoadDatabaseAsync returned it.
          if (connectionParameters != null)
            connectionParameters.IsNew = true;
          return connectionParameters;
        }
        else if (dialog.loadDatabaseRecent.IsChecked == true)
          return await App.LoadDatabaseAsync((string)dialog.loadDatabaseRecentList.SelectedItem, null, true);
        else if (dialog.loadDatabaseSpecify.IsChecked == true)
          return await App.LoadDatabaseAsync(dialog.loadDatabaseSpecifyPath.Text, null, true);
        else
          throw new NotSupportedException("Unknown database access method");
      }
      // Cancelling, closing the window, or any route that leaves DialogResult unset ends here with
      // null.
      return null;
    }

    /// <summary>
    /// Matches any single character outside 0–9; shared by the typing and pasting handlers of the
    /// port box.
    /// </summary>
    static Regex NotANumber = new Regex("[^0-9]", RegexOptions.Compiled);

    /// <summary>
    /// Rejects typed input containing any non-digit, so "8a" is blocked while "8" passes; this
    /// keeps the port part of the server URL numeric.
    /// </summary>
    private void MultiUserServerPort_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) { if (NotANumber.IsMatch(e.Text)) e.Handled = true; }
    /// <summary>
    /// Pastes are allowed only when the data is a string made entirely of digits: "8080" pastes,
    /// while "80:80" or non-text data cancels the paste.
    /// </summary>
    private void MultiUserServerPort_Pasting(object sender, DataObjectPastingEventArgs e) { if (e.DataObject.GetDataPresent(typeof(string))) { if (NotANumber.IsMatch((string)e.DataObject.GetData(typeof(string)))) e.CancelCommand(); } else e.CancelCommand(); }

    /// <summary>
    /// Fills the form before the user sees it: templates, recent files, the client name and a
    /// default new-file path that does not collide with an existing file.
    /// </summary>
    void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // The templates are listed with the first one selected; the recent list is the configuration's.
      initializationTemplate.ItemsSource = DatabaseInitializers.Initializers;
      // Selecting the first template here meets SubmitAsync's requirement that SelectedItem is
      // never null when the form is submitted.
      initializationTemplate.SelectedIndex = 0;
      // The recent list shows the configuration's recently used entries, and each selected item is
      // read as a string path in Present.
      loadDatabaseRecentList.ItemsSource = App.Configuration.DatabaseMru;
      // When a debugger is attached, the form is prefilled for creating a new unencrypted,
      // template-initialized team database against a local server with fixed test login values.
      if (System.Diagnostics.Debugger.IsAttached)
      {
        newDatabase.IsChecked = true;
        multiUser.IsChecked = true;
        multiUserServer.IsChecked = true;
        multiUserServerHost.Text = "localhost";
        multiUserPersonLogin.Text = "developer";
        multiUserPassword.Password = "password";
        encryptNo.IsChecked = true;
        initializeTemplate.IsChecked = true;
      }
      // The client name defaults to the machine name, which is sent during pairing.
      multiUserName.Text = Environment.MachineName;
      // The {0} slot takes either nothing or a " (n)" suffix before the .gsjdb extension, so the
      // default database is a JSON file in Documents.
      var fileNameTemplate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Grindstone Database{0}.gsjdb");
      // Tries the bare name first, with no number.
      var fileInfo = new FileInfo(string.Format(fileNameTemplate, string.Empty));
      // The increment happens before the number is used, so the first numbered candidate is (2),
      // not (1).
      var fileNameNumber = 1;
      // Walks upward until a free name is found. If the bare name and " (2)" both exist, the loop
      // tries " (3)" and stops there when it is free.
      while (fileInfo.Exists)
        fileInfo = new FileInfo(string.Format(fileNameTemplate, $" ({fileNameNumber += 1})"));
      // FullName gives the absolute path, which the save dialog later uses as its starting file
      // name.
      newDatabasePath.Text = fileInfo.FullName;
    }

    /// <summary>
    /// The team password box only affects IsTeamPasswordEntered; it has no confirmation box.
    /// </summary>
    void MultiUserPassword_PasswordChanged(object sender, RoutedEventArgs e) => SetTeamPasswordProperty();

    #endregion

    #region Native Stuff

    /// <summary>
    /// Names for the SQL Server Compact native error numbers found in SqlCeException.NativeError.
    /// SubmitAsync casts the number to this type and switches on it, and any value the switch does
    /// not list keeps the engine's own message.
    /// </summary>
    enum SqlCeNativeError
    {
      SSCE_M_NOCURRENTRECORD = 25001,
      SSCE_M_INVALIDBUFFERSIZE = 25002,
      SSCE_M_COLUMNLENGTHTOOBIG = 25003,
      SSCE_M_COLUMNNOTUPDATEABLE = 25004,
      SSCE_M_NULLINVALID = 25005,
      SSCE_M_INVALIDOPERATION = 25006,
      SSCE_M_INTRANSACTION = 25007,
      SSCE_M_INVALIDPARAMETER = 25008,
      SSCE_M_INVALIDPATH = 25009,
      SSCE_M_INVALIDFILENAME = 25010,
      SSCE_M_INVALIDDATABASE = 25011,
      SSCE_M_UPDATENOTPREPARED = 25012,
      SSCE_M_TABLENOTLOCKED = 25013,
      SSCE_M_SYSCOLACCESSDENIED = 25014,
      SSCE_M_CANTALLOCATEPAGE = 25015,
      SSCE_M_KEYDUPLICATE = 25016,
      SSCE_M_DATABASECORRUPTED = 25017,
      SSCE_M_WRITECONFLICT = 25018,
      SSCE_M_READCONFLICT = 25019,
      SSCE_M_COMMITCONFLICT = 25020,
      SSCE_M_SESSIONWRITECONFLICT = 25021,
      SSCE_M_NULLKEYDISALLOWED = 25022,
      SSCE_M_INTEGRITYVIOLATION_MSTR = 25025,
      SSCE_M_INTEGRITYVIOLATION_SLV = 25026,
      SSCE_M_RECORDTOOBIG = 25027,
      /// <summary>
      /// One of the four codes that make the .gsdb import ask for a password and retry instead of
      /// failing.
      /// </summary>
      SSCE_M_INVALIDPASSWORD = 25028,
      SSCE_M_RI_UPDATETWICE = 25029,
      SSCE_M_RI_DUPLICATEKEY = 25030,
      SSCE_M_RI_KEYNULLDISALLOWED = 25031,
      SSCE_M_RI_SESSIONWRITECONFLICT = 25032,
      SSCE_M_ILLEGALCOLLATINGSEQ = 25033,
      SSCE_M_FILELOCKVIOLATION = 25034,
      SSCE_M_FILESHAREVIOLATION = 25035,
      SSCE_M_FILELOCKINGUNAVAILABLE = 25036,
      SSCE_M_DISKFULL = 25037,
      SSCE_M_TEMPDISKFULL = 25038,
      SSCE_M_FILEACCESSDENIED = 25039,
      SSCE_M_INVALIDSORTDLL = 25042,
      SSCE_M_TOOMANYOPENFILES = 25044,
      SSCE_M_OBSOLETEDATABASEFORMAT = 25045,
      SSCE_M_FILENOTFOUND = 25046,
      SSCE_M_READVERIFYERROR = 25047,
      SSCE_M_NOMOREFILEHANDLES = 25048,
      SSCE_M_DISKNOTREADY = 25049,
      SSCE_M_SHARINGBUFFEREXCEEDED = 25050,
      SSCE_M_DISKIO = 25051,
      SSCE_M_THREADSNOTSUPPORTED = 25052,
      SSCE_M_TOOMANYKEYS = 25054,
      SSCE_M_COLUMNWIDTHNOTEVEN = 25056,
      SSCE_M_ILLEGALINDEXCOLUMN = 25059,
      SSCE_M_REFERENCENOTFOUND = 25060,
      SSCE_M_OBJECTNOTREPLICABLE = 25062,
      SSCE_M_ONLYONESPECIALCOLUMN = 25064,
      SSCE_M_TOOMANYINDEXES = 25065,
      SSCE_M_TOOMANYCOLUMNS = 25066,
      SSCE_M_TRANSTOODEEP = 25067,
      SSCE_M_SELFREFERENCE = 25068,
      SSCE_M_NOPRIMARYINDEX = 25069,
      SSCE_M_DIFFNUMRELCOLUMNS = 25070,
      SSCE_M_CONFLICTINGREFERENCE = 25071,
      SSCE_M_PRIMARYKEYNULLCONFLICT = 25072,
      SSCE_M_TABLEMUSTHAVECOLUMNS = 25073,
      SSCE_M_DEFAULTEXPRTOOLONG = 25074,
      SSCE_M_DISALLOWIDENTITYNULL = 25075,
      SSCE_M_CONSTRAINTINUSE = 25077,
      SSCE_M_INDEXINUSE = 25078,
      /// <summary>
      /// Also triggers the password prompt and retry loop in the .gsdb import.
      /// </summary>
      SSCE_M_ENCRYPTEDDBMUSTHAVEPWD = 25079,
      /// <summary>
      /// Gets its own message in the import route, because supplying a password cannot help in this
      /// case.
      /// </summary>
      SSCE_M_NOOSENCRYPTIONSUPPORT = 25080,
      SSCE_M_VIOLATEDAUTOINCRANGE = 25081,
      SSCE_M_UNIQUENULLCONFLICT = 25082,
      SSCE_M_CYCLEDETECTED = 25083,
      SSCE_M_RELCOLUMNSTYPEMISMATCH = 25084,
      SSCE_M_PKDUPLICATE = 25085,
      SSCE_M_INVALIDINCREMENT = 25086,
      SSCE_M_GENERATEGUIDFAILED = 25087,
      SSCE_M_KEYTOOLARGE = 25088,
      SSCE_M_LOCKCONFLICT = 25089,
      SSCE_M_LOCKTIMEOUT = 25090,
      SSCE_M_OUTOFLOCKS = 25091,
      SSCE_M_INVALIDTEMPPATH = 25092,
      SSCE_WRN_COLUMNNULL = 25200,
      SSCE_WRN_BUFFERTRUNCATED = 25201,
      SSCE_WRN_SEEKNOTEQUAL = 25202,
      SSCE_WRN_OPTIONSIGNORED = 25203,
      SSCE_WRN_COLUMNDATATRUNCATED = 25204,
      /// <summary>
      /// Although its name marks it as a warning, it is handled like the password errors: the
      /// import prompts for a password and retries.
      /// </summary>
      SSCE_WRN_DATABASEENCRYPTED = 25205,
      SSCE_WRN_RI_RECORDSUPDATED = 25206,
      SSCE_WRN_RI_RECORDSDELETED = 25207,
      SSCE_WRN_ROWLOCKCONNECTFAILED = 25208,
      SSCE_WRN_PAGELOCKCONNECTFAILED = 25209,
      SSCE_M_QP_BADOPT = 25500,
      SSCE_M_QP_BADPARSE = 25501,
      SSCE_M_QP_SETLISTCOUNT = 25502,
      SSCE_M_QP_BAD_COLNAME = 25503,
      SSCE_M_QP_BADCNSTS = 25505,
      SSCE_M_QP_NOMEMORY = 25506,
      SSCE_M_QP_UNCLOSEDCOMMENT = 25507,
      SSCE_M_QP_TOKTOOLONG = 25508,
      SSCE_M_QP_ATOF_OVERFLOW = 25509,
      SSCE_M_QP_NUME_OUTOFRANGE = 25510,
      SSCE_M_QP_UNCLOSEDQUOTE = 25511,
      SSCE_M_QP_BADMONEY = 25512,
      SSCE_M_QP_IDENTWITHNULL = 25513,
      SSCE_M_QP_NAME_EMPTY = 25514,
      SSCE_M_QP_NO_SCALAR_IN_SELECT = 25515,
      SSCE_M_QP_NO_AGG_IN_AGG = 25516,
      SSCE_M_QP_NO_SCALAR_IN_HAVING = 25517,
      SSCE_M_QP_NO_SCALAR_IN_AGGRORDERBY = 25518,
      SSCE_M_QP_NO_AGG_IN_GROUPBY = 25519,
      SSCE_M_QP_NO_AGG_IN_ORDERBY = 25520,
      SSCE_M_QP_NO_DUPEXPR_IN_ORDERBY = 25521,
      SSCE_M_QP_DUP_TABLE_ALIAS = 25522,
      SSCE_M_QP_DUP_COLUMN_ALIAS = 25523,
      SSCE_M_QP_HAVING_WITHOUT_GROUPBY = 25524,
      SSCE_M_QP_NO_AGG_IN_WHERE = 25525,
      SSCE_M_QP_DUP_CNST = 25526,
      SSCE_M_QP_AMBIGUOUS_FUNC = 25527,
      SSCE_M_QP_CANT_COCREATE = 25529,
      SSCE_M_QP_SETLIST_DUPCOLNAME = 25530,
      SSCE_M_QP_AMBIGUOUS_COLNAME = 25531,
      SSCE_M_QP_BAD_FLOAT_PRECISION = 25532,
      SSCE_M_QP_LONGIDNAME = 25533,
      SSCE_M_QP_LOB_IN_ORDERBY = 25534,
      SSCE_M_QP_INVALIDMETA_FOR_LOB = 25536,
      SSCE_M_QP_SUBQUERY_COLUMN_MISMATCH = 25537,
      /// <summary>
      /// The fourth code that leads to the password prompt during the .gsdb import.
      /// </summary>
      SSCE_M_QP_ENCRYPTION_NO_DBPASSWORD = 25538,
      SSCE_M_QP_BADLIKEESCCHAR = 25539,
      SSCE_M_QP_BADDATEOPTION = 25540,
      SSCE_M_QP_INVALID_IDENTIFIER = 25541,
      SSCE_M_QP_READONLYINSERT = 25542,
      SSCE_M_QP_READONLYUPDATE = 25543,
      SSCE_M_QP_READONLYDELETE = 25544,
      SSCE_M_QP_NOINSERTCOLUMNS = 25545,
      SSCE_M_QP_MODIFYPROTECTEDCOL = 25546,
      SSCE_M_QP_SCALARORDERBYNOTSUPPORTED = 25547,
      SSCE_M_QP_LOB_IN_DISTINCT = 25548,
      SSCE_M_QP_LOB_IN_GROUPBY = 25549,
      SSCE_M_QP_MULTI_IDENTITY_COLUMNS = 25550,
      SSCE_M_QP_BAD_IDENTITY_TYPE = 25551,
      SSCE_M_QP_GROUPBY_MUST_REFERENCE_COLS = 25552,
      SSCE_M_QP_CASCADEONSELFREFFK = 25553,
      SSCE_M_QP_NODEFAULTONIDENTITYCOL = 25554,
      SSCE_M_QP_SUBQUERY_NOLOBCOLUMNS = 25555,
      SSCE_M_QP_INVALID_CHARACTER_IN_IDENTIFIER = 25556,
      SSCE_M_UNIONCOLUMNCOUNT = 25557,
      SSCE_M_DIFFERENTCOLUMNCOUNT = 25558,
      SSCE_M_QP_BADEXPR = 25900,
      SSCE_M_QP_OVFLO = 25901,
      SSCE_M_QP_EXPRTYPECHECK = 25902,
      SSCE_M_QP_DATEPART = 25903,
      SSCE_M_QP_DATEABORT = 25904,
      SSCE_M_QP_SYNTAX = 25905,
      SSCE_M_QP_CONVSYNTAX = 25906,
      SSCE_M_QP_MONEYOVERFLOW = 25907,
      SSCE_M_QP_NOCOLUMNREFINDEFAULT = 25909,
      SSCE_M_QP_NOAGGRINDEFAULT = 25910,
      SSCE_M_QP_NOAGGRONLOB = 25911,
      SSCE_M_QP_NOCONVDUETOTRUNC = 25912,
      SSCE_M_QP_ARITHOPNOTSUPPORTED = 25913,
      SSCE_M_QP_NOMODULOSUPPORT = 25914,
      SSCE_M_QP_SUBQUERYINVALIDOP = 25916,
      SSCE_M_QP_NOBITOPSUPPORT = 25917,
      SSCE_M_QP_BADARITHTYPE = 25918,
      SSCE_M_QP_BADARITHOP = 25919,
      SSCE_M_QP_TRUNCATION = 25920,
      SSCE_M_QP_INVALIDFUNCTIONNAME = 25921,
      SSCE_M_QP_INVALIDFUNCTIONARGS = 25922,
      SSCE_M_QP_NOSUPPORTFORLOB = 25923,
      SSCE_M_QP_BINDTSYNTAX = 25924,
      SSCE_M_QP_NUMDTSYNTAX = 25925,
      SSCE_M_QP_MONDTSYNTAX = 25926,
      SSCE_M_QP_BIGINTDTSYNTAX = 25927,
      SSCE_M_QP_TOOMANYARGS = 25928,
      SSCE_M_QP_UMINUSNUMONLY = 25929,
      SSCE_M_QP_PRECISIONMISMATCH = 25930,
      SSCE_M_QP_SCALEMISMATCH = 25931,
      SSCE_M_QP_NOIMPLICITCONVALLOWED = 25932,
      SSCE_M_QP_DATETIMEOVFLO = 25933,
      SSCE_M_QP_DIVBYZERO = 25935,
      SSCE_M_QP_NOTIMEPARTSPECIFIED = 25937,
      SSCE_M_QP_INVALIDHOURTIMEPARTSPECIFIED = 25938,
      SSCE_M_QP_INVALIDMINUTETIMEPARTSPECIFIED = 25939,
      SSCE_M_QP_INVALIDSECONDIMEPARTSPECIFIED = 25940,
      SSCE_M_QP_INVALIDMSEDCONDIMEPARTSPECIFIED = 25941,
      SSCE_M_QP_SYNTAXERRORINDATETIMESTRING = 25942,
      SSCE_M_QP_FORMATERRORINDATETIMESTRING = 25943,
      SSCE_M_QP_INVALIDORDERINDATETIMESTRING = 25944,
      SSCE_M_QP_INVALID_ESCAPE_SEQUENCE = 25945,
      SSCE_M_QP_INVALIDFUNCTIONARGNUM = 25946,
      SSCE_M_QP_INVALIDCONVERSION = 25947,
      SSCE_M_QP_INVALIDFUNCTIONARGVALUE = 25948,
      SSCE_M_QP_INCOMPATIBLE_TYPES = 25949,
      SSCE_M_QP_MISSINGPARAMETER = 25950,
      SSCE_M_QP_PARAMETERNOTALLOWED = 25951,
      SSCE_M_QP_EMPTYFROMLIST = 25952,
      SSCE_M_QP_BADTABLE = 26100,
      SSCE_M_QP_BADSCHEMAROWSET = 26101,
      SSCE_M_QP_TBLSCHEMAROWSET = 26102,
      SSCE_M_QP_OLEDBERR = 26300,
      SSCE_M_QP_BADTYPE = 26302,
      SSCE_M_QP_INTERNAL = 26303,
      SSCE_M_QP_BADADTMETAINFO = 26305,
      SSCE_M_QP_COERSIONERROR = 26306,
      SSCE_M_QP_BADQUERY = 26307,
      SSCE_M_QP_ZEROLENGTHBINARYCONST = 26308,
      SSCE_M_TOOMANYSESSIONSOUTSTANDING = 27000,
      SSCE_M_PRIMARYKEYPROPERTYNOTSETTABLE = 27001,
      SSCE_M_UNIQUEKEYPROPERTYNOTSETTABLE = 27002,
      SSCE_M_COLUMNNULLABILITYNOTALTERABLE = 27003,
      SSCE_M_CANTMODIFYIDENTITYATTRIBUTE = 27004,
      SSCE_M_INVALIDCOLUMNPROPERTY = 27005,
      SSCE_M_INVALIDSSCEDBINITPROPERTY = 27006,
      SSCE_M_DECIMALOVERFLOW = 27500,
      SSCE_M_DECIMALTRUNCATED = 27501,
      SSCE_M_CMN_INVALIDPARAMETER = 27502,
      SSC_WRN_DECIMALTRUNCATED = 27700,
      SSCE_M_SSCEMWFAILURE = 27750,
      SSCE_M_OPENTWICE = 28000,
      SSCE_M_INTERNETREADERROR = 28001,
      SSCE_M_INTERNETWRITEERROR = 28002,
      SSCE_M_INVALIDRSCBID = 28003,
      SSCE_M_TOOMANYPENDINGREQUESTS = 28004,
      SSCE_M_COULDNTSTARTRECTHREAD = 28005,
      SSCE_M_CANTLOADRECRESOURCEDLL = 28006,
      SSCE_M_INVALIDRECONCILERPARAM = 28007,
      SSCE_M_INVALIDTRNSPTCOMMAND = 28008,
      SSCE_M_CANTCOCREATERECONCILER = 28009,
      SSCE_M_CANTCOCREATERECONERROR = 28010,
      SSCE_M_HTTPSTATUSDENIED = 28011,
      SSCE_M_HTTPSTATUSPROXYAUTHREQ = 28012,
      SSCE_M_HTTPSTATUSBADREQUEST = 28013,
      SSCE_M_HTTPSTATUSPAYMENTREQ = 28014,
      SSCE_M_HTTPSTATUSFORBIDDEN = 28015,
      SSCE_M_HTTPSTATUSNOTFOUND = 28016,
      SSCE_M_HTTPSTATUSBADMETHOD = 28017,
      SSCE_M_HTTPSTATUSNONEACCEPT = 28018,
      SSCE_M_HTTPSTATUSREQTIMEOUT = 28019,
      SSCE_M_HTTPSTATUSCONFLICT = 28020,
      SSCE_M_HTTPSTATUSGONE = 28021,
      SSCE_M_HTTPSTATUSSERVERERROR = 28022,
      SSCE_M_HTTPSTATUSNOTSUPPORTED = 28023,
      SSCE_M_HTTPSTATUSBADGATEWAY = 28024,
      SSCE_M_HTTPSTATUSSVCUNAVAIL = 28025,
      SSCE_M_HTTPSTATUSGATTIMEOUT = 28026,
      SSCE_M_HTTPSNOTSUPPORTED = 28027,
      SSCE_M_REPLPROHIBITED = 28028,
      SSCE_M_RDAPROHIBITED = 28029,
      SSCE_M_COMPRESSIONFAILED = 28030,
      SSCE_M_DECOMPRESSIONFAILED = 28031,
      SSCE_M_FAILUREINITIALIZINGINTERNET = 28032,
      SSCE_M_INVALIDURLSYNTAX = 28033,
      SSCE_M_INTERNETCONNECTFAILURE = 28034,
      SSCE_M_FAILUREQUERYINGHEADER = 28035,
      SSCE_M_CLOSEINTERNETHANDLEFAILED = 28036,
      SSCE_M_HTTPSENDREQUESTFAILED = 28037,
      SSCE_M_MAXIMUMRSCBSEXCEEDED = 28038,
      SSCE_M_REQUESTSUPERSEDED = 28039,
      M_RESENTCOMMANDIGNORED = 28040,
      M_RESENDREQUEST = 28041,
      SSCE_M_CANTCOCREATESSCEERRORS = 28500,
      SSCE_M_SUBSCRIBERDATABASEPATHMISSING = 28501,
      SSCE_M_INTERNETURLPROPERTYMISSING = 28502,
      SSCE_M_PUBLISHERPROPERTYMISSING = 28503,
      SSCE_M_PUBLISHERDATABASEPROPERTYMISSING = 28504,
      SSCE_M_PUBLICATIONPROPERTYMISSING = 28505,
      SSCE_M_SUBSCRIBERPROPERTYMISSING = 28506,
      SSCE_M_MISSINGDISTRIBUTORPROPERTIES = 28507,
      SSCE_M_MISSINGDISTRIBUTORADDRESS = 28508,
      SSCE_M_MISSINGPUBLISHERADDRESS = 28509,
      SSCE_M_INVALIDPUBLISHERSECURITYMODE = 28510,
      SSCE_M_INVALIDDISTRIBUTORSECURITYMODE = 28511,
      SSCE_M_INVALIDQUERYTIMEOUTVALUE = 28512,
      SSCE_M_INVALIDLOGINTIMEOUTVALUE = 28513,
      SSCE_M_INVALIDDISTRIBUTORNETWORK = 28514,
      SSCE_M_INVALIDEXCHANGETYPE = 28515,
      SSCE_M_INVALIDVALIDATIONTYPE = 28516,
      SSCE_M_INITIALIZEFAILED = 28517,
      SSCE_M_ADDSUBSCRIPTIONFAILED = 28518,
      SSCE_M_UNSUPPORTEDDBDROPOPTION = 28519,
      SSCE_M_DROPSUBSCRIPTIONFAILED = 28520,
      SSCE_M_DBALREADYREPLICABLE = 28521,
      SSCE_M_RUNFAILED = 28522,
      SSCE_M_INITIALIZATIONFAILED = 28523,
      SSCE_M_TERMINATEFAILED = 28524,
      SSCE_M_REINITIALIZESUBSCRIPTIONFAILED = 28525,
      SSCE_M_UNEXPECTEDROCENCOUNTERED = 28526,
      SSCE_M_COLUMNORDINALNOTFOUND = 28527,
      SSCE_M_NICKNAMEGENERATIONFAILED = 28528,
      SSCE_M_DBNOTREPLICABLE = 28529,
      SSCE_M_FAILUREREADINGREGISTRY = 28530,
      SSCE_M_FAILUREWRITINGREGISTRY = 28531,
      SSCE_M_TRANSPORTREADRETURNEDNODATA = 28532,
      SSCE_M_CANTCOCREATESQLSERVERCE = 28533,
      SSCE_M_RDAPULLFAILED = 28534,
      SSCE_M_RDAPUSHFAILED = 28535,
      SSCE_M_RDASUBMITSQLFAILED = 28536,
      SSCE_M_IDENTITYRANGE = 28537,
      SSCE_M_INVALIDARTICLE = 28538,
      SSCE_M_OBJECTALREADYINITIALIZED = 28539,
      SSCE_M_OBJECTNOTINITIALIZED = 28540,
      SSCE_M_LOCALTABLENAMEMISSING = 28541,
      SSCE_M_NOTALLPARAMSSETFORPULL = 28542,
      SSCE_M_TABLENOTTRACKED = 28543,
      SSCE_M_RDAERRORROWSRETURNED = 28544,
      SSCE_M_SUBSCRIBERCONNECTIONSTRINGMISSING = 28545,
      SSCE_M_INVALIDCONNECTIONSTRING = 28546,
      SSCE_M_DATABASEALREADYOPEN = 28547,
      SSCE_M_PARAMETERTOOLARGE = 28548,
      SSCE_M_FAILEDRETRIES = 28549,
      SSCE_M_COMPACTFAILED = 28550,
      SSCE_M_MISSINGCONNECTSTRING = 28551,
      SSCE_M_ROW_RUID = 28552,
      SSCE_M_SPECIAL_COLUMN = 28553,
      SSCE_M_VALIDATEFAILED = 28554,
      SSCE_M_FAILEDMAKEDBREP = 28555,
      SSCE_M_TABLENAMEMISSING = 28556,
      SSCE_M_UNUSABLEDATABASE = 28557,
      SSCE_M_CREATEDATABASE = 28558,
      SSCE_M_OPENDATABASE = 28559,
      SSCE_M_EXECUTEFAILED = 28560,
      SSCE_M_ROLLBACKFAILED = 28561,
      SSCE_M_PROCESSDELETEFAILED = 28562,
      SSCE_M_CLIENTAGENT_NOMEMORY = 28563,
      SSCE_M_DELETEFAILED = 28564,
      SSCE_M_INSERTFAILED = 28565,
      SSCE_M_UPDATEFAILED = 28566,
      SSCE_M_OPENTABLEFAILED = 28567,
      SSCE_M_CLOSETABLEFAILED = 28568,
      SSCE_M_INVALIDINDEX = 28569,
      SSCE_M_ERRORFETCHINGDATA = 28570,
      SSCE_M_ERRORFETCHINGCOLUMNDATA = 28571,
      SSCE_M_ERRORSETTINGDATA = 28572,
      SSCE_M_TABLEALREADYEXISTS = 28573,
      SSCE_M_INTERNALERROR = 28574,
      SSCE_M_INSUFFICIENTLINEAGESPACE = 28575,
      SSCE_M_SCHEMAHASCHANGED = 28577,
      SSCE_M_UNSUPPORTEDDATATYPE = 28578,
      SSCE_M_MOVENEXTFAILED = 28579,
      SSCE_M_INVALIDCOMPACTPARAMETER = 28580,
      SSCE_M_FAILUREMAKINGMESSAGE = 28581,
      SSCE_M_INVALIDRDAPARAMETER = 28582,
      SSCE_M_PUBLISHERLOGINMISSING = 28583,
      SSCE_WRN_RDAERRORROWSRETURNED = 28800,
      SSCE_WRN_SUBWINSERRORSFIXED = 28801,
      SSCE_M_UNEXPECTEDSTATEREADINGGENINFO = 29000,
      SSCE_M_EXPECTEDINSERTSONLY = 29001,
      SSCE_M_IDENTITYSEEDORRANGETOOLARGE = 29002,
      SSCE_M_UNEXPECTEDSTATEPROCESSINGTOMBSTONES = 29003,
      SSCE_M_CANTCOCREATEMSDAINITIALIZE = 29004,
      SSCE_M_RSCBWITHSAMEEXCHANGEID = 29005,
      SSCE_M_SQLRECONCILERFAILED = 29006,
      SSCE_M_QUERYCANNOTBETRACKED = 29007,
      SSCE_M_PREPAREUPDATECMDFAILED = 29008,
      SSCE_M_EXPRESSIONWITHOUTALIAS = 29009,
      SSCE_M_NOPRIMARYKEY = 29010,
      SSCE_M_ROWVERCOLUMN = 29011,
      SSCE_M_INVALIDPUSHSEQUENCE = 29012,
      SSCE_M_PUSHPARAMSETONVALUE = 29013,
      SSCE_M_NOTALLPARAMSETFORPUSH = 29014,
      SSCE_M_PUSHPKCOLCOUNTMISMATCH = 29015,
      SSCE_M_VF_MISSINGSERVERCOLUMN = 29016,
      SSCE_M_VF_MISMATCHEDTYPES = 29017,
      SSCE_M_VF_MISSINGTABLE = 29018,
      SSCE_M_NOROWSAFFECTED = 29020,
      SSCE_M_TOOMANYROWSAFFECTED = 29021,
      SSCE_M_INCORRECTPROVIDERVERSION = 29022,
      SSCE_M_INCORRECTPROVIDER = 29023,
      SSCE_M_VF_PRIMARYKEYCHANGE = 29024,
      SSCE_M_VF_MISSINGSERVERPKCOLUMN = 29025,
      SSCE_M_VF_EXTRASERVERPKCOLUMN = 29026,
      SSCE_M_MISSINGCOLUMNSCHEMACOLS = 29027,
      SSCE_M_UNSUPPORTEDOLEDBTYPE = 29028,
      SSCE_M_VF_NONLOBIUNKNOWN = 29029,
      SSCE_M_NOTRACKPKCOLMISSING = 29030,
      SSCE_M_NOTRACKCOMPUTEDCOLUMN = 29031,
      SSCE_M_NOTRACKMULTITABLE = 29032,
      SSCE_M_INVALIDCODEPAGE = 29033,
      SSCE_M_MISMATCHEDCOMPONENTS = 29034,
      SSCE_M_RSCBTIMEDOUT = 29042,
      SSCE_M_NOPROXYSERVERSUPPORT = 29043,
      SSCE_M_FILERENAMEFAILED = 29044,
      SSCE_M_INITIALIZERECONCILERFAILED = 29045,
      SSCE_M_READONLY = 29046,
      SSCE_M_PROCESSINGROWS = 29047,
      SSCE_M_IMPERSONATIONFAILED = 29048,
      SSCE_M_TRANSPORTREADWRONGSIZE = 29500,
      SSCE_M_UNEXPECTEDSTATEWRITINGMESSAGE = 29501,
      SSCE_M_INVALIDCOLUMNNUMBER = 29502,
      SSCE_M_CANTFINDCOLUMNBYNAME = 29503,
      SSCE_M_NAMESBUFFERTOOSMALL = 29504,
      SSCE_M_UNEXPECTEDSTATEGETTINGCOLUMNS = 29506,
      SSCE_M_UNEXPECTEDSTATEGETCOLLENGTH = 29507,
      SSCE_M_UNEXPECTEDSTATEGETCOLDATA = 29508,
      SSCE_M_UNEXPECTEDSTATESETCOLUMN = 29509,
      SSCE_M_STREAMNOTEXHAUSTED = 29510,
      SSCE_M_GARBLEDMESSAGEFROMSERVER = 29511,
      SSCE_M_GARBLEDMESSAGEFROMCLIENT = 29512,
      SSCE_M_WSANOTINITIALISED = 30000,
      SSCE_M_WSAENETDOWN = 30001,
      SSCE_M_WSAEINPROGRESS = 30002,
      SSCE_M_WSASYSNOTREADY = 30003,
      SSCE_M_WSAVERNOTSUPPORTED = 30004,
      SSCE_M_WSAEPROCLIM = 30005,
      SSCE_M_WSAEFAULT = 30006,
      SSCE_M_CREATEEVENTFAILED = 30007,
      SSCE_M_SETEVENTFAILED = 30008,
      SSCE_M_WAITFAILED = 30009,
      SSCE_M_INVALIDCLIENTPORT = 30010,
      SSCE_M_CONVERSIONTOUNICODEFAILED = 30011,
      SSCE_M_INVALIDSERVERPORT = 30012,
      SSCE_M_FAILUREACCESSINGSYSTEMMENU = 30013,
      SSCE_M_FAILURESETTINGREGISTRY = 30014,
      SSCE_M_INVALIDARGUMENT = 30015,
      SSCE_M_INVALIDARGUMENTS = 30016,
      SSCE_M_MISSINGPORTORSERVER = 30017,
      SSCE_M_SOCKETCALLFAILED = 30018,
      SSCE_M_PORTALREADYINUSE = 30019,
      SSCE_M_BINDFAILED = 30020,
      SSCE_M_CANTRESOLVESERVERADDRESS = 30021,
      SSCE_M_LISTENFAILED = 30022,
      SSCE_M_ACCEPTFAILED = 30023,
      SSCE_M_CONNECTFAILED = 30024,
      SSCE_M_CANTCREATETHREAD = 30025,
      SSCE_M_SETKEEPALIVEFAILED = 30026,
      SSCE_M_SETNAGLEFAILED = 30027,
      SSCE_M_RECEIVEFAILED = 30028,
      SSCE_M_SENDFAILED = 30029,
      SSCE_M_INITARGSFAILED = 30030,
      SSCE_M_WSASTARTUPFAILED = 30031,
      SSCE_M_WSACLEANUPFAILED = 30032,
      SSCE_M_INVALIDSERVERNAME = 30033,
      SSCE_M_CONNECTIONRESET = 30034,
      /// <summary>
      /// No case in the import switch lists this value, so it would show the engine's original
      /// message.
      /// </summary>
      SSCE_M_EVALUATIONCOPYEXPIRED = 39999
    }

    #endregion
  }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Per-extension surface handed to each loaded extension: its identity, storage, UI-thread
	/// helpers, messaging and error toasts.
	/// </summary>
	public class ExtensionGlobals
	{
		/// <summary>
		/// Every extension shares the one application-wide instance, so its events reach all
		/// extensions.
		/// </summary>
		public ExtensionGlobalsApp App { get; } = ExtensionGlobalsApp.Instance;
		/// <summary>The database storage.</summary>
		public IExtensionStorage DatabaseStorage { get; internal set; }
		/// <summary>The extension's unique identifier.</summary>
		public Guid Id { get; }
		/// <summary>The installation storage.</summary>
		public IExtensionStorage InstallationStorage { get; }
		/// <summary>The path where this extension was loaded from.</summary>
		public string Path { get; }

		public ExtensionGlobals(Guid id, string path, IExtensionStorage installationStorage)
		{
			Id = id;
			Path = path;
			InstallationStorage = installationStorage;
		}

		public event EventHandler<EngineStartingEventArgs> EngineStarting;
		public event EventHandler<ReceivedMessageEventArgs> ReceivedMessage;

		/// <summary>
		/// Displays an error toast with the specified text (the title is the extension name followed by "Error").
		/// </summary>
		/// <param name="text">The text.</param>
		public void Error(string text)
		{
			// Errors can only be reported once the extension is registered, because the toast
			// title needs the extension's name.
			if (Extension.TryGetExtensionById(Id, out var extension))
			{
				// Queued to the thread pool so the caller never waits for the toast to be shown.
				ThreadPool.QueueUserWorkItem(async state => await Allevik.Client.Windows.App.ShowToastAsync(extension.Name + " Error", text).ConfigureAwait(false));
				return;
			}
			throw new InvalidOperationException("Cannot report errors until the extension is completely loaded");
		}

		/// <summary>
		/// Displays an error toast for the specified exception; clicking it shows the details.
		/// </summary>
		/// <param name="ex">The exception.</param>
		public void Error(Exception ex)
		{
			if (Extension.TryGetExtensionById(Id, out var extension))
			{
				// Clicking the toast opens the load-failure dialog, passing the directory name and
				// id, so the user can disable the extension or open its directory.
				ThreadPool.QueueUserWorkItem(async state => await Allevik.Client.Windows.App.ShowToastAsync(extension.Name + " Error", "The \"" + extension.Name + "\" extension encountered an unexpected error. Click this notification for details.", null, null, true, () => ExtensionLoadFailureDialog.Present(new DirectoryInfo(Path).Name, Id, extension.Name, ex)).ConfigureAwait(false));
				return;
			}
			throw new InvalidOperationException("Cannot report errors until the extension is completely loaded");
		}

		/// <summary>
		/// Loads a UI element from a file within the extension's directory.
		/// </summary>
		/// <param name="path">The path to the xaml file (a UI element) within the extension.</param>
		/// <returns></returns>
		public object LoadUiElement(string path) => ParseUiElement(File.ReadAllText(System.IO.Path.Combine(Path, path)));

		/// <summary>
		/// Invokes the specified action on the UI thread.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <returns></returns>
		public Task OnUiThreadAsync(Action action) => Application.Current.Dispatcher.SmartInvoke(action, DispatcherPriority.Send);

		/// <summary>
		/// Invokes the specified function on the UI thread.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="func"></param>
		/// <returns></returns>
		public Task<T> OnUiThreadAsync<T>(Func<T> func)
		{
			// The completion source carries the result or exception back to the caller, whatever
			// thread the work ends on.
			var ret = new TaskCompletionSource<T>();
			Application.Current.Dispatcher.SmartInvoke(() =>
			{
				try
				{
					ret.SetResult(func());
				}
				catch (Exception ex)
				{
					ret.SetException(ex);
				}
			}, DispatcherPriority.Send);
			return ret.Task;
		}

		/// <summary>
		/// Invokes the specified asynchronous action on the UI thread.
		/// </summary>
		/// <param name="asyncAction">The asynchronous function.</param>
		/// <returns></returns>
		public Task OnUiThreadAsync(Func<Task> asyncAction)
		{
			var ret = new TaskCompletionSource<object>();
			// ConfigureAwait(false) lets the rest of the async work after its first await run off
			// the UI thread; only the start is dispatched there.
			Application.Current.Dispatcher.SmartInvoke(async () =>
			{
				try
				{
					await asyncAction.Invoke().ConfigureAwait(false);
					ret.SetResult(null);
				}
				catch (Exception ex)
				{
					ret.SetException(ex);
				}
			}, DispatcherPriority.Send);
			return ret.Task;
		}

		/// <summary>
		/// Invokes the specified asynchronous function on the UI thread.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="asyncFunc">The asynchronous function.</param>
		/// <returns></returns>
		public Task<T> OnUiThreadAsync<T>(Func<Task<T>> asyncFunc)
		{
			var ret = new TaskCompletionSource<T>();
			Application.Current.Dispatcher.SmartInvoke(async () =>
			{
				try
				{
					ret.SetResult(await asyncFunc().ConfigureAwait(false));
				}
				catch (Exception ex)
				{
					ret.SetException(ex);
				}
			}, DispatcherPriority.Send);
			return ret.Task;
		}

		/// <summary>
		/// Parses the specified XAML text as a UI element.
		/// </summary>
		/// <param name="xamlText">The XAML text.</param>
		/// <returns></returns>
		public object ParseUiElement(string xamlText)
		{
			var elem = XamlReader.Parse(xamlText);
			// Parsed windows get the application's window style so they match the host's look.
			if (elem is Window window)
				window.Style = (Style)((App)Application.Current).FindResource("WindowStyle");
			return elem;
		}

		/// <summary>
		/// Posts a message to the extension identified by the specified GUID.
		/// </summary>
		/// <param name="id">The identifier.</param>
		/// <param name="data">The data.</param>
		public void PostMessage(Guid id, object data)
		{
			// Delivery runs on a thread pool thread, so handlers must not touch the UI directly;
			// an unknown id is silently dropped.
			ThreadPool.QueueUserWorkItem(state =>
			{
				if (Extension.TryGetExtensionById(id, out var extension))
				{
					// The sender's id travels with the message so the receiver can reply with
					// PostMessage.
					extension.Globals.RaiseReceivedMessage(new ReceivedMessageEventArgs(data, Id));
				}
			});
		}

		internal void RaiseEngineStarting(EngineStartingEventArgs e) => EngineStarting?.Invoke(this, e);

		internal void RaiseReceivedMessage(ReceivedMessageEventArgs e) => ReceivedMessage?.Invoke(this, e);

		/// <summary>
		/// Reads the text of a file within the extension's directory.
		/// </summary>
		/// <param name="path">The path to the file within the extension.</param>
		/// <returns></returns>
		public async Task<string> ReadFileTextAsync(string path)
		{
			// The path is resolved relative to the extension's directory; a rooted path makes
			// Combine return it unchanged.
			using (var fs = File.OpenRead(System.IO.Path.Combine(Path, path)))
			using (var fsr = new StreamReader(fs))
				return await fsr.ReadToEndAsync().ConfigureAwait(false);
		}
	}
}

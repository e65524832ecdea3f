/*
 * Extension methods for WPF clients in five areas: searching the visual and logical trees, running
 * work on a Dispatcher's thread, converting WPF units to device pixels, reading and setting
 * SaveFileDialog filters, and creating or copying directories. The methods keep no shared state.
 * Several build on one another: the generic and type-list overloads of FindChild and FindParent
 * end in the (name, types) overloads, the parameterless ScrollIntoView calls the item overload,
 * MoveWindow uses TransformToPixels, and HasMatchingStringInVisualTree uses FindVisualChildren.
 */
using Allevik.Client.Views.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Allevik.Client.Windows
{
    public static class Extensions
    {
        #region Private Methods

        /// <summary>
        /// Win32 MoveWindow takes device pixels, not WPF units, so the public MoveWindow overload
        /// converts its arguments before calling it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, [MarshalAs(UnmanagedType.Bool)] bool bRepaint);

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Returns null when nothing matches, because casting null to T succeeds; the non-generic
        /// overload does the search with T as the only allowed type.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName = null) where T : DependencyObject => (T)parent.FindChild(childName, typeof(T));

        public static DependencyObject FindChild(this DependencyObject parent, params Type[] possibleTypes) => parent.FindChild(null, possibleTypes);

        /// <summary>
        /// Searches depth-first below parent and tests each child before its own subtree, so the
        /// first match in tree order wins. A null childName matches any name, an empty
        /// possibleTypes matches any type, and a type matches when the child's type equals it or
        /// derives from it.
        /// </summary>
        public static DependencyObject FindChild(this DependencyObject parent, string childName, params Type[] possibleTypes)
        {
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var childType = child?.GetType();
                // Only FrameworkElement children carry a Name, so when a name is given other
                // visuals never match, but their subtrees are still searched.
                if (child != null && (childName is null || (child as FrameworkElement)?.Name == childName) && (possibleTypes.Length == 0 || possibleTypes.Any(pt => pt.IsAssignableFrom(childType))))
                    return child;
                if (child != null && child.FindChild(childName, possibleTypes) is DependencyObject childOfChild)
                    return childOfChild;
            }
            return null;
        }

        public static T FindParent<T>(this DependencyObject child, string parentName = null) where T : DependencyObject => (T)child.FindParent(parentName, typeof(T));

        public static DependencyObject FindParent(this DependencyObject child, params Type[] possibleTypes) => child.FindParent(null, possibleTypes);

        /// <summary>
        /// Walks up one step at a time. It prefers the logical parent of a FrameworkElement or
        /// FrameworkContentElement and falls back to the visual parent. Name and type rules are the
        /// same as in FindChild. The starting element itself is never tested, and null comes back
        /// once the root is passed.
        /// </summary>
        public static DependencyObject FindParent(this DependencyObject child, string parentName, params Type[] possibleTypes)
        {
            var parent = (child as FrameworkElement)?.Parent ?? (child as FrameworkContentElement)?.Parent ?? VisualTreeHelper.GetParent(child);
            var parentType = parent?.GetType();
            if (parent is null) return null;
            if ((parentName is null || (parent as FrameworkElement)?.Name == parentName) && (possibleTypes.Length == 0 || possibleTypes.Any(pt => pt.IsAssignableFrom(parentType))))
                return parent;
            return parent.FindParent(parentName, possibleTypes);
        }

        public static void FocusForInput(this IInputElement control)
        {
            // The focus calls are queued on the calling thread's dispatcher at Input priority,
            // which ranks below Render and Loaded, so pending layout and loading work runs before
            // focus is set.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                control.Focus();
                Keyboard.Focus(control);
            }));
        }

        public static string GetPath(this Assembly assembly)
        {
            // CodeBase is a file URI. UriBuilder.Path takes its escaped path part, and
            // UnescapeDataString turns sequences such as %20 back into characters.
            string path = Uri.UnescapeDataString(new UriBuilder(assembly.CodeBase).Path);
            return Path.GetDirectoryName(path) + "\\" + Path.GetFileName(path);
        }

        public static void ScrollIntoView(this ItemsControl control, object item)
        {
            // ContainerFromItem returns null when the item has no generated container, such as one
            // virtualized off screen, and then nothing scrolls.
            if (control.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                container.BringIntoView();
        }

        public static void ScrollIntoView(this ItemsControl control)
        {
            // An empty list is a no-op; otherwise the last item is brought into view.
            if (control.Items.Count == 0)
                return;
            control.ScrollIntoView(control.Items[control.Items.Count - 1]);
        }

        /// <summary>
        /// On the dispatcher's own thread, or when dispatcher is null, the action runs inline and a
        /// completed task is returned, so anything it throws reaches the caller directly. From
        /// another thread the action is queued at the given priority (Send by default), and the
        /// task completes after it has run.
        /// </summary>
        public static Task SmartInvoke(this Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Send)
        {
            if (dispatcher?.CheckAccess() ?? true)
            {
                action();
                return Task.CompletedTask;
            }
            else return dispatcher.InvokeAsync(action, priority).Task;
        }

        /// <summary>
        /// Makes the same choice as the Action overload; when run inline, func's result is wrapped
        /// by Task.FromResult.
        /// </summary>
        public static Task<T> SmartInvoke<T>(this Dispatcher dispatcher, Func<T> func, DispatcherPriority priority = DispatcherPriority.Send)
        {
            if (dispatcher?.CheckAccess() ?? true)
                return Task.FromResult(func());
            else return dispatcher.InvokeAsync(func, priority).Task;
        }

        /// <summary>
        /// From another thread, Dispatcher.Invoke blocks the caller until the action has finished
        /// on the dispatcher's thread.
        /// </summary>
        public static void BlockingInvoke(this Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Send)
        {
            if (dispatcher?.CheckAccess() ?? true)
                action();
            else dispatcher.Invoke(action, priority);
        }

        /// <summary>
        /// Filter alternates description and pattern, and FilterIndex counts pairs from 1, so pair
        /// n's pattern is at split index 2n - 1. For example, "Text|*.txt|All|*.*" with FilterIndex
        /// 2 gives "*.*".
        /// </summary>
        public static string GetSaveFileDialogFilteringPattern(this Microsoft.Win32.SaveFileDialog sfd) => sfd.Filter.Split('|')[sfd.FilterIndex * 2 - 1];

        public static void SetSaveFileDialogFilterIndexByFilteringPattern(this Microsoft.Win32.SaveFileDialog sfd, string pattern)
        {
            // The match ignores case. For example, "*.TXT" against "Text|*.txt|All|*.*" is found
            // at split index 1, and (1 + 1) / 2 sets FilterIndex to 1. A negative result leaves
            // FilterIndex unchanged.
            int filterIndex = sfd.Filter.Split('|').IndexOf(p => p.Equals(pattern, StringComparison.OrdinalIgnoreCase));
            if (filterIndex >= 0)
                sfd.FilterIndex = (filterIndex + 1) / 2;
        }

        public static string GetDetails(this Exception ex)
        {
            try
            {
                // If Demystify throws, the exception is used as it was.
                ex = ex.Demystify();
            }
            catch { }
            // The call is qualified with Allevik.Extensions because an unqualified GetDetails
            // would bind to this method and call itself.
            return Allevik.Extensions.GetDetails(ex);
        }

        /// <summary>
        /// Lazily yields every descendant of type T depth-first, each parent before its children,
        /// including matches nested inside other matches. A null depObj yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Recurses into every child whether or not it matched; the null check at the
                    // top also covers a null child.
                    foreach (T childOfChild in child.FindVisualChildren<T>())
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// ComponentDispatcher.IsThreadModal is true while a modal loop such as ShowDialog runs on
        /// the current thread.
        /// </summary>
        public static bool GetIsVisibleActiveModal(this Window window) => window.IsVisible && window.IsActive && ComponentDispatcher.IsThreadModal;

        /// <summary>
        /// The task completes with null when the animation raises Completed or RemoveRequested; if
        /// neither event is raised, it stays pending.
        /// </summary>
        public static Task AnimateAsync(this UIElement uiElement, DependencyProperty dp, AnimationTimeline animation)
        {
            var tcs = new TaskCompletionSource<object>();
            animation.Completed += AnimationCompletedOrRemoved;
            animation.RemoveRequested += AnimationCompletedOrRemoved;
            uiElement.BeginAnimation(dp, animation);
            return tcs.Task;
            void AnimationCompletedOrRemoved(object? sender, EventArgs e)
            {
                // Both handlers are detached on the first event, so SetResult runs once even if
                // the other event follows.
                animation.Completed -= AnimationCompletedOrRemoved;
                animation.RemoveRequested -= AnimationCompletedOrRemoved;
                tcs.SetResult(null!);
            }
        }

        public static void MoveWindow(this Window window, double left, double top, double width, double height)
        {
            int pixelLeft = 0;
            int pixelTop = 0;
            // Zero stays zero at any scale, so the conversion is skipped when both left and top
            // are zero.
            if (left != 0 || top != 0)
                window.TransformToPixels(left, top, out pixelLeft, out pixelTop);
            // For example, at a scale of 1.5 (M11 = M22 = 1.5), width 800 and height 600 become
            // 1200 by 900 pixels.
            window.TransformToPixels(width, height, out int pixelWidth, out int pixelHeight);
            var hwnd = new WindowInteropHelper(window);
            MoveWindow(hwnd.Handle, pixelLeft, pixelTop, pixelWidth, pixelHeight, true);
        }

        /// <summary>
        /// Multiplies by the device transform's scale factors and truncates, so 100.7 becomes 100.
        /// When visual has no presentation source, a temporary HwndSource is created only to read
        /// the transform and is then disposed.
        /// </summary>
        public static void TransformToPixels(this Visual visual, double unitX, double unitY, out int pixelX, out int pixelY)
        {
            Matrix matrix;
            if (PresentationSource.FromVisual(visual) is PresentationSource presentationSource)
                matrix = presentationSource.CompositionTarget.TransformToDevice;
            else using (var source = new HwndSource(new HwndSourceParameters()))
                    matrix = source.CompositionTarget.TransformToDevice;
            pixelX = (int)(matrix.M11 * unitX);
            pixelY = (int)(matrix.M22 * unitY);
        }

        /// <summary>
        /// Ensures the directory that contains the item exists. For a DirectoryInfo that is its
        /// parent, and the directory itself is not created; for a FileInfo it is the file's
        /// directory. Any other FileSystemInfo type throws NotSupportedException.
        /// </summary>
        public static void EnsureSuperdirectoryExists(this FileSystemInfo fileSystemInfo)
        {
            switch (fileSystemInfo)
            {
                case DirectoryInfo directoryInfo:
                    ensureExists(directoryInfo.Parent);
                    break;

                case FileInfo fileInfo:
                    ensureExists(fileInfo.Directory);
                    break;

                default:
                    throw new NotSupportedException();
            }

            // Recurses up to the root first, then creates each missing directory on the way back
            // down.
            void ensureExists(DirectoryInfo directoryInfo)
            {
                if (directoryInfo.Parent is DirectoryInfo parentDirectoryInfo)
                    ensureExists(parentDirectoryInfo);
                if (!directoryInfo.Exists)
                    directoryInfo.Create();
            }
        }

        /// <summary>
        /// Copies subdirectories first, then files, recursively. The target directory must already
        /// exist, since only subdirectories are created here. With overwrite false, FileInfo.CopyTo
        /// throws for a file that already exists in the target. Other files already in the target
        /// are left in place.
        /// </summary>
        public static void CopyTo(this DirectoryInfo sourceDirectoryInfo, DirectoryInfo targetDirectoryInfo, bool overwrite = false)
        {
            foreach (var sourceSubdirectoryInfo in sourceDirectoryInfo.GetDirectories())
            {
                var targetSubdirectoryInfo = new DirectoryInfo(Path.Combine(targetDirectoryInfo.FullName, sourceSubdirectoryInfo.Name));
                if (!targetSubdirectoryInfo.Exists)
                    targetSubdirectoryInfo.Create();
                sourceSubdirectoryInfo.CopyTo(targetSubdirectoryInfo, overwrite);
            }
            foreach (var sourceFileInfo in sourceDirectoryInfo.GetFiles())
                sourceFileInfo.CopyTo(Path.Combine(targetDirectoryInfo.FullName, sourceFileInfo.Name), overwrite);
        }

        /// <summary>
        /// Reads two characters at each even offset as one base-16 byte, so "0aFF" gives { 0x0A,
        /// 0xFF }. With an odd length, the last Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] FromHexToByteArray(this string hex) => Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();

        /// <summary>
        /// Active windows are ordered first, and the stable sort keeps the Windows order otherwise.
        /// The first visible window is returned, or null when none is visible.
        /// </summary>
        public static Window GetVisibleWindow(this Application application) => application.Windows.Cast<Window>().OrderByDescending(window => window.IsActive).FirstOrDefault(window => window.IsVisible);

        /// <summary>
        /// Lays the window out now, so a dialog centred on it finds its real size.
        /// </summary>
        public static void AssumeWindowSize(this Window window) => window.UpdateLayout();

        /// <summary>
        /// The Text of every TextBlock below depObj is compared with == , which is exact and
        /// case-sensitive.
        /// </summary>
        public static bool HasMatchingStringInVisualTree(this DependencyObject depObj, string text) => depObj.FindVisualChildren<TextBlock>().Any(textBlock => textBlock.Text == text);

        /// <summary>
        /// The exception itself, or the first of type T among its inner exceptions, aggregates
        /// included; null if none.
        /// </summary>
        public static T FindException<T>(this Exception ex) where T : Exception
        {
            if (ex is T found)
                return found;
            // The aggregate's inner exceptions are searched in order, each recursively, and the
            // first non-null result wins.
            if (ex is AggregateException aggregate)
                return aggregate.InnerExceptions.Select(inner => inner.FindException<T>()).FirstOrDefault(inner => inner != null);
            return ex?.InnerException?.FindException<T>();
        }

        /// <summary>
        /// e.g. "PermissionDenied" gives "permission denied".
        /// </summary>
        public static string FromPascalCaseToPhrase(this string text) => Regex.Replace(text, "(?<=[a-z0-9])(?=[A-Z])", " ").ToLowerInvariant();

        #endregion Public Methods
    }
}

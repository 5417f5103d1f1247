// STAND-IN for Eto.Forms, the UI toolkit Rhino 8 ships, which no package registry serves for
// Rhino and which cannot draw here. It holds only the members the plug-in calls, under Eto's real
// names. Nothing is drawn: the WebView behaves toward its host as a browser would and prints each
// script it is given on one line, so a run shows what the page would receive; dialogs have no user
// to ask and answer Cancel or No.
using System.ComponentModel;

namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class Icon
    {
        public Icon(Stream stream) { }
    }
}

namespace Eto.Forms
{
    using Eto.Drawing;

    /// <summary>The UI application: the host creates it on its UI thread, as Rhino does, and
    /// AsyncInvoke/Invoke then run there; without a host they run inline.</summary>
    public class Application
    {
        private static Application _instance;
        private readonly SynchronizationContext _ui;

        public Application()
        {
            _ui = SynchronizationContext.Current;
            _instance = this;
        }

        private Application(SynchronizationContext ui) { _ui = ui; }

        public static Application Instance => _instance ??= new Application(null);

        public void AsyncInvoke(Action action)
        {
            if (_ui is null) action();
            else _ui.Post(_ => action(), null);
        }

        public T Invoke<T>(Func<T> func)
        {
            if (_ui is null) return func();
            T result = default;
            _ui.Send(_ => result = func(), null);
            return result;
        }
    }

    public class Control { }

    public class Label : Control
    {
        public string Text { get; set; }
    }

    public class Panel : Control
    {
        public Control Content { get; set; }
    }

    public enum WindowStyle { Default, None }

    public class Window : Panel
    {
        public string Title { get; set; }
        public Size ClientSize { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public bool Resizable { get; set; }
        public Icon Icon { get; set; }
        public Window Owner { get; set; }
        public event EventHandler<EventArgs> Closed;
        public void BringToFront() { }
        public void Close() => Closed?.Invoke(this, EventArgs.Empty);
    }

    public class Form : Window
    {
        public void Show() { }
    }

    public class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewLoadingEventArgs : CancelEventArgs
    {
        public WebViewLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebView : Control
    {
        private Uri _url;
        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;

        /// <summary>Navigates: DocumentLoading, then DocumentLoaded unless the host cancelled.</summary>
        public Uri Url
        {
            get => _url;
            set
            {
                var loading = new WebViewLoadingEventArgs(value);
                DocumentLoading?.Invoke(this, loading);
                if (loading.Cancel) return;
                _url = value;
                DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(value));
            }
        }

        public string ExecuteScript(string script)
        {
            Console.WriteLine("[WebView] " + string.Join(" ", script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
            return null;
        }
    }

    public enum DialogResult { None, Ok, Cancel, Yes, No }

    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }

    public enum MessageBoxType { Information, Warning, Error, Question }

    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type) =>
            buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.No : DialogResult.Cancel;
    }

    public class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }
        public DialogResult ShowDialog(Control parent) => DialogResult.Cancel;
    }
}

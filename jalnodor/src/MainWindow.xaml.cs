using Microsoft.Extensions.Primitives;
using Microsoft.Web.WebView2.Core;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace jalnodor {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private CoreWebView2Controller? Controller;

        public double? ZoomFactorOnActivation;

        public MainWindow() {
            InitializeComponent();
            Activated += OnActivated;
        }

        /// <summary>
        /// Activated is raised every time the window gains focus; the web view takes its
        /// environment once, so this setup runs on the first activation only.
        /// </summary>
        private async void OnActivated(object? sender, EventArgs e) {
            Activated -= OnActivated;
            var webView2Environment = await CoreWebView2Environment.CreateAsync();
            await webView.EnsureCoreWebView2Async(webView2Environment);
            // The controller is read from a non-public property because zoom and window-position
            // calls need it. If the property is absent, GetProperty returns null and the
            // null-forgiving access throws.
            Controller = webView.CoreWebView2.GetType()
              .GetProperty("CoreWebView2Controller", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
              .GetValue(webView.CoreWebView2) as CoreWebView2Controller;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            switch (e.Key) {
                /// Suppress keyboard shortcuts
                case Key.R when (Keyboard.Modifiers & ModifierKeys.Control) != 0: // reload ctrl+R
                case Key.F5: // reload
                case Key.F7: // caret browsing
                    e.Handled = true;
                    return;
            }

            base.OnKeyDown(e);
        }

        public void ResetZoom() {
            // InitialZoomFactor stays null until OnActivated has stored the controller.
            this.webView.ZoomFactor = this.InitialZoomFactor.GetValueOrDefault();
        }

        /// Returns the current zoom factor of the page in the webview
        public double? ZoomFactor {
            get {
                return this.webView?.ZoomFactor;
            }
        }

        /// Returns the zoom level that will result in 100% zoom
        public double? InitialZoomFactor {
            get {
                double defaultScale = 1.0;
                // Dividing by the display scale undoes it: at a RasterizationScale of 1.5 this
                // gives 1 / 1.5 ≈ 0.667. The result is null while Controller is null.
                return defaultScale / (Controller?.RasterizationScale);
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
            this.Controller.NotifyParentWindowPositionChanged();
        }

        private void OnLocationChanged(object sender, EventArgs e) {
            this.Controller.NotifyParentWindowPositionChanged();
        }
    }
}
